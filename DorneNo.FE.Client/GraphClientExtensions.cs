using Microsoft.Kiota.Abstractions;

namespace GraphClientExtensions;

/// <summary>
/// Authenticates Microsoft Graph requests with the signed-in user's access token for the Scopes
/// set last.
/// </summary>
public class GraphAuthenticationProvider : Microsoft.Kiota.Abstractions.Authentication.IAuthenticationProvider
{
    private readonly IAccessTokenProvider tokenProvider;

    public GraphAuthenticationProvider(IAccessTokenProvider tokenProvider)
    {
        this.tokenProvider = tokenProvider;
    }

    /// <summary>
    /// Scopes the next Graph request's token is asked for.
    /// </summary>
    public List<string> Scopes { get; set; } = [];

    public async Task AuthenticateRequestAsync(RequestInformation request, Dictionary<string, object>? additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
    {
        var result = await tokenProvider.RequestAccessToken(new AccessTokenRequestOptions { Scopes = Scopes }).ConfigureAwait(false);
        if (result.TryGetToken(out var token))
        {
            request.Headers.Add("Authorization", $"Bearer {token.Value}");
        }
    }
}
