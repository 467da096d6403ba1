/*
 * Loads app and token data for a settings tab from the host API when the component initializes. If
 * an access token is available it uses the authenticated client and also asks for hidden and
 * unlicensed apps; otherwise it uses the anonymous client. The loaded list feeds a
 * search-filtered, name-sorted view and a localized count of shown versus total apps. Two handlers
 * let the user download an export file through a JavaScript function and start a backend app
 * update, reporting results through toasts and the logger.
 */
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Shared.Dto;

using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace DorneNo.FE.Client.ConfigTabs;

public partial class AppsTab : ClientComponentBase
{
    /// <summary>
    /// The setter triggers a re-render only when the value really changes, and that render
    /// recomputes the filtered list and the count text.
    /// </summary>
    protected string? SearchTerm
    {
        get => searchValue;
        set
        {
            if (value != searchValue)
            {
                searchValue = value;
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// Fills the localized "Viewing" format string with the filtered count as argument 0 and the
    /// total count as argument 1; for example, 3 matches out of 40 apps gives {0}=3 and {1}=40.
    /// </summary>
    protected string ViewCountText => string.Format(CultureInfo.CurrentCulture, FESharedResourceLocalizer?["Viewing"]!, FilteredAppItems.Count, AllApps.Count);

    /// <summary>
    /// This is rebuilt on every access. A non-empty term keeps apps whose DisplayName,
    /// DisplayNameFr or Publisher contains it, ignoring case and skipping null or empty fields; for
    /// example, "off" matches a publisher "Microsoft Office". A null or empty term keeps every app.
    /// Either way the result is a new list ordered by DisplayName.
    /// </summary>
    protected List<AppEntity> FilteredAppItems => !string.IsNullOrEmpty(SearchTerm) ? [.. AllApps.Where(i => (!string.IsNullOrEmpty(i.DisplayName) && i.DisplayName.Contains(SearchTerm, StringComparison.OrdinalIgnoreCase)) || (!string.IsNullOrEmpty(i.DisplayNameFr) && i.DisplayNameFr.Contains(SearchTerm, StringComparison.OrdinalIgnoreCase)) || (!string.IsNullOrEmpty(i.Publisher) && i.Publisher.Contains(SearchTerm, StringComparison.OrdinalIgnoreCase))).OrderBy(i => i.DisplayName)] : [.. AllApps.OrderBy(i => i.DisplayName)];
    protected List<AppEntity> AllApps { get; set; } = [];
    protected List<AppTokenEntity> AllTokens { get; set; } = [];

    protected AppDataDto? AppData { get; set; }

    /// <summary>
    /// Starts empty, so the tab first shows all apps unfiltered.
    /// </summary>
    protected string searchValue = string.Empty;

    /// <summary>
    /// Base initialization and the authentication state are awaited before the token request, so
    /// the token check reflects the resolved sign-in state.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync().ConfigureAwait(false);
        await AuthenticationStateTask.ConfigureAwait(false);

        var tokenResult = await TokenProvider.RequestAccessToken().ConfigureAwait(false);
        // Without a token the anonymous request omits IncludeHidden and IncludeUnlicensed. If the
        // response fails, a warning is logged and the lists stay empty.
        if (!tokenResult.TryGetToken(out _))
        {
            if (AnonymousHostClient != null)
            {
                var response = await AnonymousHostClient.PostAsJsonAsync("apps", new AppDataRequestDto() { CurrentDeviceSerialNumber = State?.CurrentDeviceSerial, IsCurrentUserAdmin = State?.IsCurrentUserAdmin ?? false }).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var anonymousResult = await response.Content.ReadFromJsonAsync<AppDataDto>().ConfigureAwait(false);
                    if (anonymousResult != null)
                    {
                        AppData = anonymousResult;
                        AllApps = anonymousResult.Apps;
                        AllTokens = anonymousResult.AppTokens;
                    }
                }
                else
                {
                    DorneNoLogger.LogWarningMessage(response.ToString());
                }
            }
        }
        else
        {
            if (AuthenticatedHostClient != null)
            {
                // Signed-in users also request hidden and unlicensed apps.
                var response = await AuthenticatedHostClient.PostAsJsonAsync("apps", new AppDataRequestDto() { CurrentDeviceSerialNumber = State?.CurrentDeviceSerial, IsCurrentUserAdmin = State?.IsCurrentUserAdmin ?? false, IncludeHidden = true, IncludeUnlicensed = true }).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<AppDataDto>().ConfigureAwait(false);
                    if (result != null)
                    {
                        AppData = result;
                        AllApps = result.Apps;
                        AllTokens = result.AppTokens;
                    }
                }
                else
                {
                    DorneNoLogger.LogWarningMessage(response.ToString());
                }
            }
        }
        // The re-render goes through InvokeAsync because the earlier awaits used
        // ConfigureAwait(false).
        await InvokeAsync(StateHasChanged).ConfigureAwait(false);
    }

    private async Task ExportAppDetailsAsync()
    {
        try
        {
            if (AuthenticatedHostClient != null)
            {
                string? filePath = await AuthenticatedHostClient.GetStringAsync("export/apps").ConfigureAwait(false);
                if (!string.IsNullOrEmpty(filePath))
                {
                    // The server returns a path, and its last '/' segment becomes the download
                    // name; for example, "exports/Apps_2.xlsx" gives "Apps_2.xlsx".
                    string fileName = filePath.Split('/', StringSplitOptions.TrimEntries).LastOrDefault() ?? "Apps.xlsx";
                    if (JS != null)
                    {
                        await JS.InvokeVoidAsync("triggerFileDownload", fileName, filePath).ConfigureAwait(false);
                    }
                    else
                    {
                        DorneNoLogger.LogWarningMessage("Couldn't generate app export!");
                        ToastService?.ShowWarning("Couldn't generate app export!");
                    }
                }
                else
                {
                    DorneNoLogger.LogWarningMessage("Couldn't generate app export!");
                    ToastService?.ShowWarning("Couldn't generate app export!");
                }
            }
            else
            {
                DorneNoLogger.LogWarningMessage("Couldn't generate app export!");
                ToastService?.ShowWarning("Couldn't generate app export!");
            }
        }
        catch (Microsoft.AspNetCore.Components.WebAssembly.Authentication.AccessTokenNotAvailableException ex)
        {
            ex.Redirect();
        }
        catch (Exception ex)
        {
            DorneNoLogger.LogErrorMessage(ex, ex.Message);
            ToastService?.ShowWarning("Failed to generate app export!");
        }
    }

    private async Task TriggerBackendUpdateAsync()
    {
        try
        {
            if (AnonymousHostClient != null && !string.IsNullOrEmpty(State?.Configuration?.BESiteUrl))
            {
                var url = State.Configuration.BESiteUrl.Replace("/api/", string.Empty, StringComparison.OrdinalIgnoreCase).TrimEnd('/') + "/api/TriggerAppUpdate";

                var request = new HttpRequestMessage(HttpMethod.Get, new Uri(url));
                // A no-cors request yields an opaque response whose status reads as 0. That is why
                // status 0 is also treated as success on the next check, since the real status
                // can't be read.
                request.SetBrowserRequestMode(Microsoft.AspNetCore.Components.WebAssembly.Http.BrowserRequestMode.NoCors);
                var response = await AnonymousHostClient.SendAsync(request).ConfigureAwait(false);
                if (response.IsSuccessStatusCode || response.StatusCode == 0)
                {
                    ToastService?.ShowSuccess("Triggered a backend update for apps!");
                }
                else
                {
                    ToastService?.ShowWarning("Failed to trigger a backend update for apps!");
                }
                request.Dispose();
            }
            else
            {
                ToastService?.ShowWarning("Failed to trigger a backend update for apps!");
            }
        }
        catch (HttpRequestException ex)
        {
            DorneNoLogger.LogErrorMessage(ex, ex.Message);
            ToastService?.ShowWarning("Failed to trigger a backend update for apps!");
        }
    }
}
