/*
 * Shared base for Blazor WebAssembly components. It loads the solution's configuration, works out
 * whether the signed-in user is an admin, sends the browser to consent pages and saves
 * configuration changes. The cascading State object is the hub: LoadConfigAsync fills it from the
 * server's configuration endpoint, ValidateAdminAsync sets its admin flags, and
 * SaveConfigurationAsync sends it back and replaces it with the server's reply. Each of these
 * first awaits the authentication state, then requests an access token to choose between the
 * authenticated and anonymous HTTP clients. Admin status comes from a roles claim or, failing
 * that, from Microsoft Graph membership of the configured admin group.
 */
using GraphClientExtensions;
using Lumagate.Data.TableStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Graph;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using DorneNo.FE.Client.Localization;
using DorneNo.FE.Shared.Dto;
using System.Text.Json;
using DorneNo.Common;
using DorneNo.Common.Entities;
using Microsoft.Identity.Web;

namespace DorneNo.FE.Client.Models;

/// <summary>
/// No lifecycle method is overridden here, so derived components must call these helpers
/// themselves, typically LoadConfigAsync before any admin check that reads State.Configuration.
/// </summary>
public class ClientComponentBase : ComponentBase
{
    /// <summary>
    /// LoadConfigAsync and SaveConfigurationAsync reassign this property to the server's reply;
    /// that changes only this component's property, not the value held by the cascading source.
    /// </summary>
    [CascadingParameter]
    public StateDto State { get; set; }

    /// <summary>
    /// Get an AuthenticationState data based on the current authenticated user.
    /// </summary>
    [CascadingParameter]
    protected Task<AuthenticationState> AuthenticationStateTask { get; set; }

    /// <summary>
    /// AuthenticatedHostClient and AnonymousHostClient each create a new named client from this
    /// factory on every access, and both yield null when no factory was injected.
    /// </summary>
    [Inject]
    protected IHttpClientFactory ClientFactory { get; set; }
    /// <summary>
    /// HttpClient that authenticates using a hosted app's access token as part of the request.
    /// </summary>
    protected HttpClient AuthenticatedHostClient => ClientFactory?.CreateClient("DorneNo.FE.VN.Hosted.ServerAPI");
    /// <summary>
    /// HttpClient that does not authenticate with any access token.
    /// </summary>
    protected HttpClient AnonymousHostClient => ClientFactory?.CreateClient("DorneNo.FE.VN.Hosted.AnonServerAPI");

    [Inject]
    protected NavigationManager Navigator { get; set; }

    [Inject]
    protected IJSRuntime JS { get; set; } = default!;


    /// <summary>
    /// Its Scopes are overwritten before each Graph batch call so that the token it obtains covers
    /// user and group-membership reads.
    /// </summary>
    [Inject]
    protected GraphAuthenticationProvider GraphAuthenticationProvider { get; set; }

    [Inject]
    protected GraphServiceClient GraphServiceClient { get; set; }

    [Inject]
    protected IAccessTokenProvider TokenProvider { get; set; }


    [Inject]
    protected ILoggerFactory LoggerFactory { get; set; }

    [Inject]
    protected IToastService ToastService { get; set; }

    [Inject]
    protected IStringLocalizer<FeSharedResources> FESharedResourceLocalizer { get; set; } = default!;

    [Inject]
    protected IStringLocalizer<CommonSharedResources> CommonSharedResourceLocalizer { get; set; } = default!;

    /// <summary>
    /// Locations configured for the solution.
    /// </summary>
    protected List<LocationEntity> Locations { get; } = new();

    /// <summary>
    /// The default LocationEntity used when information for the current user's configured location is not found.
    /// </summary>
    protected static LocationEntity DefaultLocation => new()
    {
        PartitionKey = "none",
        RowKey = "none",
        ShortCode = "none"
    };

    /// <summary>
    /// Application's main logger.
    /// </summary>
    protected ILogger DorneNoLogger => LoggerFactory?.CreateLogger("DorneNo");

    /// <summary>
    /// Whether the application is running on a targeted device, based on the State object's current device serial.
    /// </summary>
    protected bool IsOnDevice => !string.IsNullOrEmpty(State?.CurrentDeviceSerial);

    /// <summary>
    /// Whether the application is running in anonymous mode (user is not authenticated).
    /// </summary>
    protected bool IsAnonymous => CurrentUser is not null && CurrentUser.RowKey == "anonymous";

    /// <summary>
    /// Whether more than one location is configured.
    /// </summary>
    protected bool IsLocationsPopulated => Locations.Count > 1;

    /// <summary>
    /// Current user's location, if it can be retrieved from the App's Locations collection.
    /// </summary>
    protected LocationEntity CurrentUserLocation
    {
        // Falls back to DefaultLocation when the user has no location key or no configured
        // location matches it. Example: the anonymous user has LocationRowKey 'none', so unless
        // Locations holds an entry with RowKey 'none', a fresh DefaultLocation is returned.
        get
        {
            if (Locations.FirstOrDefault(i => !string.IsNullOrEmpty(CurrentUser?.LocationRowKey) && i.RowKey == CurrentUser.LocationRowKey) == null)
            {
                return DefaultLocation;
            }
            // The lookup above guarantees a match, so First does not throw here; with duplicate
            // RowKeys the earliest entry wins.
            return Locations.First(i => i.RowKey == CurrentUser.LocationRowKey);
        }
    }


    /// <summary>
    /// Current user data.
    /// 
    /// User is anonymous unless user is authenticated while the current app instance is running.
    /// </summary>
    protected UserEntity CurrentUser { get; set; } = new UserEntity("anonymous")
    {
        DisplayName = "Anonymous",
        LocationRowKey = "none"
    };

    /// <summary>
    /// Get the configuration for the current solution.
    /// 
    /// This also detects and stores the current device serial number for IoT Edge, if the app is being loaded on an IoT Edge-managed device.
    /// </summary>
    protected async Task LoadConfigAsync()
    {
        DorneNoLogger.LogInformationMessage($"Fetching configuration...");
        try
        {
            // A State is created when none cascaded in, because the device serial is written into
            // it and the whole object is posted as the request body.
            State ??= new StateDto();

            // Set before posting so the server receives the serial with the request; it is an
            // empty string when JS interop is unavailable or fails.
            State.CurrentDeviceSerial = await GetCurrentDeviceSerialNumber().ConfigureAwait(false);

            //Invokes Identity module to get the current authenticated user info based on the request's client cookie.
            if (AuthenticationStateTask != null)
            {
                // Awaited so the authentication state is resolved before a token is requested; the
                // result itself is discarded.
                _ = await AuthenticationStateTask.ConfigureAwait(false);
            }

            if (TokenProvider is not null)
            {
                var accessTokenResult = await TokenProvider.RequestAccessToken().ConfigureAwait(false);
                // A usable token selects the authenticated client; without one the same POST goes
                // to the anonymous client.
                if (accessTokenResult.TryGetToken(out var _))
                {
                    if (AuthenticatedHostClient is not null)
                    {
                        // A successful, non-null reply replaces State wholesale, so the device
                        // serial set above survives only if the reply carries it.
                        var response = await AuthenticatedHostClient.PostAsJsonAsync("configuration", State).ConfigureAwait(false);
                        if (response.IsSuccessStatusCode)
                        {
                            var configurationState = await response.Content.ReadFromJsonAsync<StateDto>().ConfigureAwait(false);
                            if (configurationState != null)
                            {
                                State = configurationState;
                            }
                        }
                        else
                        {
                            // A failed status is only logged; State keeps the values posted,
                            // including the device serial.
                            DorneNoLogger.LogWarningMessage(response.ToString());
                        }
                    }
                }
                else
                {
                    // The user is not logged in or does not have access to the requested resources,
                    // so the configuration is requested with the anonymous client.
                    if (AnonymousHostClient is not null)
                    {
                        var response = await AnonymousHostClient.PostAsJsonAsync("configuration", State).ConfigureAwait(false);
                        if (response.IsSuccessStatusCode)
                        {
                            var configurationState = await response.Content.ReadFromJsonAsync<StateDto>().ConfigureAwait(false);
                            if (configurationState != null)
                            {
                                State = configurationState;
                            }
                        }
                        else
                        {
                            DorneNoLogger.LogWarningMessage(response.ToString());
                        }
                    }
                }
            }

            // IsConfigLoaded follows whatever State holds now, so it also becomes true when no
            // request was made but the cascaded State already had a Configuration; it is never
            // reset to false here.
            if (State.Configuration != null)
            {
                State.IsConfigLoaded = true;
            }
            else
            {
                DorneNoLogger.LogWarningMessage($"Failed to load configuration");
            }
        }
        catch (Exception ex)
        {
            // Any failure, such as an HTTP or deserialization error, is logged and swallowed, and
            // State keeps whatever was assigned before the throw.
            DorneNoLogger.LogErrorMessage(ex, ex.Message);
        }
    }

    /// <summary>
    /// Sets State.IsCurrentUserAdmin from the roles claim, falling back to Graph group membership,
    /// and marks State.IsAdminValidated. Without a token provider or a usable token, neither flag
    /// is touched.
    /// </summary>
    protected async Task ValidateAdminAsync() 
    {
        DorneNoLogger.LogInformationMessage($"Validating admin...");
        // With no State there is nowhere to record the result, so both flags stay unset.
        if (State == null)
        {
            return;
        }

        try
        {
            //Invokes Identity module to get the current authenticated user info based on the request's client cookie.
            if (AuthenticationStateTask != null)
            {
                _ = await AuthenticationStateTask.ConfigureAwait(false);
            }

            if (TokenProvider is not null)
            {
                var accessTokenResult = await TokenProvider.RequestAccessToken().ConfigureAwait(false);
                if (accessTokenResult.TryGetToken(out var _))
                {
                    var rolesValue = string.Empty;

                    if (AuthenticationStateTask != null)
                    {
                        var authState = await AuthenticationStateTask.ConfigureAwait(false);
                        if (authState.User.Identity?.IsAuthenticated ?? false)
                        {
                            // Only the first claim of type "roles" is read.
                            var rolesClaim = authState.User.Claims.FirstOrDefault(i => i.Type == "roles");
                            if (rolesClaim != null)
                            {
                                rolesValue = rolesClaim.Value;
                            }
                        }
                    }

                    var isAdmin = false;
                    if (!string.IsNullOrEmpty(rolesValue))
                    {
                        DorneNoLogger.LogDebugMessage($"Got value {rolesValue} for roles");
                        // The claim text is treated as an array: brackets are trimmed, it is split
                        // on commas, and each item has its quotes stripped and is compared
                        // case-insensitively. Example: ["reader","Admin"] gives reader and Admin,
                        // and Admin matches.
                        isAdmin = rolesValue
                                .TrimStart('[')
                                .TrimEnd(']')
                                .Split(',')
                                .Where(i => i.Trim('"').Equals("admin", StringComparison.OrdinalIgnoreCase))
                                .Any();
                    }

                    // Overwrites any earlier admin flag, so a user who lost the role is no longer
                    // marked admin.
                    State.IsCurrentUserAdmin = isAdmin;

                    if (!State.IsCurrentUserAdmin)
                    {
                        // The Graph fallback runs only when an admin group is configured.
                        if (!string.IsNullOrEmpty(State.Configuration?.AdminGroupId) &&
                            GraphAuthenticationProvider is not null)
                        {
                            var scopes = new List<string>() { "https://graph.microsoft.com/User.Read", "https://graph.microsoft.com/GroupMember.Read.All" };
                            // Scopes are set before the batch call so the provider requests a
                            // token that covers these permissions.
                            GraphAuthenticationProvider.Scopes = scopes;
                            var result = await GraphServiceClient.BatchGetMyDetailsAsync(photoSize: "96x96", adminGroupIdToCheck: State.Configuration.AdminGroupId).ConfigureAwait(false);
                            if (result != null)
                            {
                                //If user is member of admin group, set as admin.
                                if (result.GroupIds.Any())
                                {
                                    // An empty or non-matching group list leaves the user
                                    // non-admin.
                                    if (!string.IsNullOrEmpty(State.Configuration.AdminGroupId) && result.GroupIds.Contains(State.Configuration.AdminGroupId))
                                    {
                                        State.IsCurrentUserAdmin = true;
                                        DorneNoLogger.LogInformationMessage($"User is a member of admin group {State.Configuration.AdminGroupId}");
                                    }
                                    else
                                    {
                                        DorneNoLogger.LogErrorMessage($"User is not a member of admin group {State.Configuration.AdminGroupId}");
                                    }
                                }
                            }

                            // Validation counts as done even when Graph returned nothing or no
                            // membership was found.
                            State.IsAdminValidated = true;
                            return;
                        }
                    }

                    // Reached when the roles claim granted admin or no admin group is configured.
                    State.IsAdminValidated = true;
                }
            }
        }
        catch (Exception ex)
        {
            // On an exception IsAdminValidated keeps its previous value, so callers waiting on it
            // see validation as not done.
            DorneNoLogger.LogErrorMessage(ex, ex.Message);
        }
    }

    /// <summary>
    /// Get the current IoT Edge Device serial number, if the application is running on a targeted IoT Edge-managed device. 
    /// </summary>
    protected async Task<string> GetCurrentDeviceSerialNumber()
    {
        // The empty default is returned when JS is missing or the interop call throws.
        var currentDeviceSerial = string.Empty;

        try
        {
            if (JS is not null)
            {
                // Calls a page-level JavaScript function by this name; a thrown interop error is
                // logged and the empty default is returned.
                currentDeviceSerial = await JS.InvokeAsync<string>("deviceSn.get").ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            DorneNoLogger.LogErrorMessage(ex, ex.Message);
        }
        return currentDeviceSerial;
    }


    /// <summary>
    /// Sends the browser to the Microsoft identity platform's user-consent or admin-consent page
    /// for the given scopes. A counter stored through JS interop limits how many times this
    /// redirect is attempted.
    /// </summary>
    protected async Task AuthorizeScopesAsync(
     IEnumerable<string> scopesToConsent,
      bool adminConsent = false,
      string? redirectUri = null)
    {

        if (string.IsNullOrEmpty(redirectUri))
        {
            // The default redirect is the base URI without its trailing slash plus
            // /authentication/login. Example: a base ending in '/app/' gives
            // '.../app/authentication/login'.
            redirectUri = $"{Navigator?.BaseUri.TrimEnd('/')}/authentication/login";
        }

        string clientId = "00000000-0000-0000-0000-000000000000";

        //Check for tenant ID
        var tenantId = !string.IsNullOrEmpty(State?.Configuration?.TenantId) ? State.Configuration.TenantId : "organizations";

        // The signed-in user's tenant claim overrides the configured tenant; "organizations"
        // remains only when neither is available.
        if (AuthenticationStateTask != null)
        {
            var authState = await AuthenticationStateTask!.ConfigureAwait(false); //Invokes Identity module to get the current authenticated user info based on the request's client cookie.
            if (authState.User.Identity != null && authState.User.Identity.IsAuthenticated)
            {
                var authTenantId = authState.User.GetTenantId();
                if (!string.IsNullOrEmpty(authTenantId))
                {
                    tenantId = authTenantId;
                }
            }
        }

        int? authZLoopCountResult = null;
        try
        {
            if (JS is not null)
            {
                // The stored counter is null when nothing is stored yet or the interop read fails.
                authZLoopCountResult = await JS.InvokeAsync<int?>("authZLoopCount.get").ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            DorneNoLogger.LogWarningMessage(ex.Message);
        }

        // The first attempt stores 0; later attempts increment the stored value. If writing fails,
        // the local value is still used for the check below.
        if (authZLoopCountResult == null)
        {
            try
            {
                authZLoopCountResult = 0;
                if (JS is not null)
                {
                    await JS.InvokeVoidAsync("authZLoopCount.set", authZLoopCountResult.Value).ConfigureAwait(false);
                }
            }
            catch (Exception eAuth)
            {
                DorneNoLogger.LogErrorMessage(eAuth, eAuth.Message);
            }
        }
        else
        {
            try
            {
                authZLoopCountResult += 1;
                if (JS is not null)
                {
                    await JS.InvokeVoidAsync("authZLoopCount.set", authZLoopCountResult.Value).ConfigureAwait(false);
                }
            }
            catch (Exception eAuth)
            {
                DorneNoLogger.LogErrorMessage(eAuth, eAuth.Message);
            }
        }

        // Redirects happen while the counter is below 2: the first call stores 0, the second 1,
        // and the third reaches 2 and stops. If the read keeps failing, every call starts again at
        // 0. Nothing here resets the counter.
        if (authZLoopCountResult == null || authZLoopCountResult.Value < 2)
        {
            if (!adminConsent)
            {
                // Builds the v2.0 authorize request for an authorization code returned in the
                // query string; the scopes are joined with spaces.
                var url = $"https://login.microsoftonline.com/{tenantId}/oauth2/v2.0/authorize?" +
                          $"response_type=code&" +
                          $"response_mode=query&" +
                          $"client_id={clientId}&" +
                          $"redirect_uri={redirectUri}&" +
                          $"scope={string.Join(" ", scopesToConsent.ToArray())}";

                // domain_hint is added only for a specific tenant, not for the multi-tenant
                // "organizations" value.
                if (tenantId != "organizations")
                {
                    url += $"&domain_hint={tenantId}";
                }

                DorneNoLogger.LogErrorMessage($"Navigating to user consent URI {url}...");
                Navigator?.NavigateTo(url);
            }
            else
            {
                // Admin consent uses the tenant-wide adminconsent endpoint, and prompt=login
                // forces a fresh sign-in.
                var url = $"https://login.microsoftonline.com/{tenantId}/v2.0/adminconsent?" +
                          $"client_id={clientId}&" +
                          $"redirect_uri={redirectUri}&" +
                          $"scope={string.Join(" ", scopesToConsent.ToArray())}&" +
                          $"prompt=login";

                if (tenantId != "organizations")
                {
                    url += $"&domain_hint={tenantId}";
                }

                DorneNoLogger.LogErrorMessage($"Navigating to admin consent URI {url}...");
                Navigator?.NavigateTo(url);
            }
        }
        else
        {
            // After two attempts no navigation happens, so the caller stays on the current page.
            DorneNoLogger.LogErrorMessage($"Already looped for redirect {authZLoopCountResult.Value} times!");
        }
    }

    /// <summary>
    /// Returns whether the user is an admin, checking in order the 'admin' role via IsInRole, then
    /// the first roles claim, then Graph membership of the configured admin group. Unlike
    /// ValidateAdminAsync it leaves State's flags untouched.
    /// </summary>
    protected async Task<bool> GetUserAdminRightsAsync()
    {
        var isAdmin = false;

        try
        {
            //Invokes Identity module to get the current authenticated user info based on the request's client cookie.
            if (AuthenticationStateTask != null)
            {
                var authState = await AuthenticationStateTask.ConfigureAwait(false);
                if (authState.User.Identity != null && authState.User.Identity.IsAuthenticated)
                {
                    // The object id is taken from either claim form and used only in log messages.
                    var requestorId = authState.User.Claims
                                        .Where(i => i.Type == "http://schemas.microsoft.com/identity/claims/objectidentifier" || i.Type == "oid")
                                        .Select(i => i.Value)
                                        .FirstOrDefault();

                    // Only the first matching claim is used, whether it is named "roles" in any
                    // casing or uses the standard role claim type.
                    var requestorRoleListValue = authState.User.Claims
                                                    .Where(i => i.Type.Equals("roles", StringComparison.OrdinalIgnoreCase) || i.Type == ClaimTypes.Role)
                                                    .Select(i => i.Value)
                                                    .FirstOrDefault();

                    // Check System Administrator role first
                    if (authState.User.IsInRole("admin"))
                    {
                        isAdmin = true;
                        DorneNoLogger.LogInformationMessage($"User {requestorId} is assigned the 'admin' role...");
                        return isAdmin;
                    }

                    // Check requestor roles claim next
                    if (!string.IsNullOrEmpty(requestorRoleListValue))
                    {
                        // Text starting with '[' is parsed as a JSON string array; any other text
                        // is compared as a single role name.
                        if (requestorRoleListValue.Trim().StartsWith('['))
                        {
                            try
                            {
                                string[]? requestorRoles = JsonSerializer.Deserialize<string[]>(requestorRoleListValue);
                                if (requestorRoles != null && requestorRoles.Contains("admin", StringComparer.OrdinalIgnoreCase))
                                {
                                    isAdmin = true;
                                    DorneNoLogger.LogInformationMessage($"User {requestorId}'s roles claim includes the 'admin' role...");
                                }
                                // A parsed array returns its result directly, so Graph is not
                                // consulted even when admin is absent.
                                return isAdmin;
                            }
                            catch (JsonException je)
                            {
                                // On invalid JSON the method falls through and returns false below
                                // without consulting Graph.
                                DorneNoLogger.LogErrorMessage(je.Message);
                            }
                        }
                        else
                        {
                            if (requestorRoleListValue.Trim().Equals("admin", StringComparison.OrdinalIgnoreCase))
                            {
                                isAdmin = true;
                                DorneNoLogger.LogInformationMessage($"User {requestorId}'s roles claim is the 'admin' role...");
                                return isAdmin;
                            }
                        }
                        // Whenever a roles claim exists, the method returns here and skips the
                        // Graph check.
                        return isAdmin;
                    }

                    // Graph is used only when there is no roles claim and an admin group is
                    // configured.
                    if (!string.IsNullOrEmpty(State?.Configuration?.AdminGroupId) && GraphAuthenticationProvider is not null)
                    {
                        var scopes = new List<string>() { "https://graph.microsoft.com/User.Read", "https://graph.microsoft.com/GroupMember.Read.All" };
                        GraphAuthenticationProvider.Scopes = scopes;
                        var result = await GraphServiceClient.BatchGetMyDetailsAsync(photoSize: "96x96", adminGroupIdToCheck: State.Configuration.AdminGroupId).ConfigureAwait(false);
                        if (result != null && result.GroupIds.Any() && !string.IsNullOrEmpty(State.Configuration.AdminGroupId) && result.GroupIds.Contains(State.Configuration.AdminGroupId))
                        {
                            isAdmin = true;
                            DorneNoLogger.LogInformationMessage($"User {requestorId} is a member of admin group {State.Configuration.AdminGroupId}");
                            return isAdmin;
                        }
                    }
                }
            }
        }
        catch (AccessTokenNotAvailableException ex)
        {
            DorneNoLogger.LogErrorMessage(ex, ex.Message);
            // Redirect sends the browser to sign in to obtain a token; the method still returns
            // false.
            ex.Redirect();
        }
        catch (Exception ex)
        {
            // Any other failure is logged, and the user is treated as non-admin.
            DorneNoLogger.LogErrorMessage(ex, ex.Message);
        }

        return isAdmin;
    }

    protected async Task NavigateToUrlAsync(string targetUrl)
    {
        if (JS is not null)
        {
            // Invokes the browser's open function with target _blank, so the URL opens in a new
            // browsing context and this app keeps its page.
            await JS.InvokeVoidAsync("open", targetUrl, "_blank").ConfigureAwait(false);
        }
        else
        {
            DorneNoLogger.LogErrorMessage("JS is null!");
        }

    }

    /// <summary>
    /// PATCHes the current State to the configuration endpoint, replaces State with the reply and
    /// shows a toast for the outcome.
    /// </summary>
    protected async Task SaveConfigurationAsync()
    {
        // Missing authentication state or token provider ends the save early with an error toast.
        if (AuthenticationStateTask is null)
        {
            ToastService?.ShowError("Failed to save changes!");
            DorneNoLogger.LogErrorMessage("Failed to save changes! Authentication state is null");
            return;
        }

        if (TokenProvider is null)
        {
            ToastService?.ShowError("Failed to save changes!");
            DorneNoLogger.LogErrorMessage("Failed to save changes! Token Provider is null");
            return;
        }

        _ = await AuthenticationStateTask.ConfigureAwait(false);

        var accessTokenResult = await TokenProvider.RequestAccessToken().ConfigureAwait(false);
        // Without a usable token nothing is sent and no toast appears, but the component still
        // re-renders below.
        if (accessTokenResult.TryGetToken(out var _))
        {
            // Admin flags are revalidated first, so the PATCH body carries fresh values for
            // IsCurrentUserAdmin and IsAdminValidated.
            await ValidateAdminAsync().ConfigureAwait(false);

            if (AuthenticatedHostClient is not null)
            {
                var response = await AuthenticatedHostClient.PatchAsJsonAsync("configuration", State).ConfigureAwait(false);
                if(response.IsSuccessStatusCode)
                {
                    var configurationState = await response.Content.ReadFromJsonAsync<StateDto>().ConfigureAwait(false);
                    if (configurationState != null)
                    {
                        State = configurationState;
                    }
                    ToastService?.ShowSuccess("Config changes saved!");
                }
                else
                {
                    DorneNoLogger.LogErrorMessage(response.ToString());
                    // A failed save leaves State unchanged and shows the response text to the
                    // user.
                    ToastService?.ShowError("Failed to save changes! " + response.ToString());
                }
            }
        }

        // StateHasChanged runs through InvokeAsync so it executes on the renderer's dispatcher,
        // because the awaits above use ConfigureAwait(false) and need not resume there.
        await InvokeAsync(() =>
        {
            StateHasChanged();
        }).ConfigureAwait(false);
    }
}
