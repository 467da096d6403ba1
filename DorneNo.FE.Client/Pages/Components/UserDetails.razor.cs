/*
 * Component that shows the signed-in user's Microsoft Graph profile and photo, loading them while
 * User is still null. It marks the cascaded State as admin when the user belongs to the configured
 * admin group, using the token provider, Graph client and logger from the base class.
 */
using GraphClientExtensions;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.Graph.Models;
using Microsoft.Identity.Web;
using DorneNo.Common;
using DorneNo.FE.Client.Models;
using System.Security.Claims;

namespace DorneNo.FE.Client.Pages.Components;

public partial class UserDetails : ClientComponentBase
{
    public ClaimsPrincipal AuthenticatedUser { get; set; }

    public User User { get; set; }

    public string UserPhoto { get; set; }

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
        // Once a profile is loaded, later parameter updates skip the fetch; while User is null,
        // each update tries again.
        if (User == null)
        {
            var authState = await AuthenticationStateTask!;
            var tokenResult = await TokenProvider.RequestAccessToken();
            // Without a usable token no profile is loaded and AuthenticatedUser stays unset.
            if (tokenResult.TryGetToken(out var token))
            {
                //Set authenticated user's details for the current user
                AuthenticatedUser = authState.User;
                await GetUserProfile();
            }
        }
    }

    private async Task GetUserProfile()
    {
        try
        {
            var scopes = new List<string>() { "https://graph.microsoft.com/User.Read", "https://graph.microsoft.com/GroupMember.Read.All" };
            GraphAuthenticationProvider.Scopes = scopes;
            // Passes a null group id when no configuration is loaded.
            var result = await GraphServiceClient.BatchGetMyDetailsAsync(photoSize: "96x96", adminGroupIdToCheck: State.Configuration?.AdminGroupId);
            if (result != null)
            {
                UserPhoto = result.UserPhoto;
                User = result.User;
                if (result.GroupIds.Any())
                {
                    if (!string.IsNullOrEmpty(State.Configuration?.AdminGroupId) && result.GroupIds.Contains(State.Configuration.AdminGroupId))
                    {
                        // Only ever sets the flag to true; a non-member keeps whatever value State
                        // already had.
                        State.IsCurrentUserAdmin = true;
                        DorneNoLogger.LogInformationMessage($"User {AuthenticatedUser!.GetObjectId()} is a member of admin group {State.Configuration.AdminGroupId}");
                    }
                }
                // Re-renders so the fetched photo and profile appear.
                await InvokeAsync(() =>
                {
                    StateHasChanged();
                });
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and User stays null, so the next parameter update retries.
            DorneNoLogger.LogErrorMessage(ex, ex.Message);
        }
    }
}
