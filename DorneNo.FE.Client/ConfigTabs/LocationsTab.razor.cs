/*
 * Loads location data, plus scope tag data when signed in, from the host API when the component
 * initializes. It shows the locations sorted and filtered by a search term, and lets the user add
 * a location through a dialog that is saved with a PATCH. OnInitializedAsync uses the anonymous or
 * the authenticated HTTP client depending on whether an access token can be obtained, and only the
 * authenticated path fetches scope tags. FilteredLocationItems and ViewCountText are recomputed on
 * every read from LocationData and SearchTerm, so changing either and re-rendering updates the
 * list. OpenEditLocationDialogAsync hands the shared LocationData to the dialog and passes the
 * result to SaveLocationAsync, which appends it to LocationData.Locations after a successful
 * PATCH.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.FluentUI.AspNetCore.Components;
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Client.Pages.Components;
using DorneNo.FE.Shared.Dto;

namespace DorneNo.FE.Client.ConfigTabs;

public partial class LocationsTab : ClientComponentBase
{
    [Inject] protected IDialogService DialogService { get; set; }
    /// <summary>
    /// Replaced as a whole by the deserialized response. It starts as a new instance so the view
    /// has an object to read before the request completes.
    /// </summary>
    protected LocationDataDto LocationData    { get; set; } = new LocationDataDto();
    /// <summary>
    /// Only replaced on the authenticated path when the scope tag request returns a non-null body.
    /// Otherwise it keeps this default instance.
    /// </summary>
    protected ScopeTagDataDto ScopeTagData    { get; set; } = new ScopeTagDataDto();
    protected string          searchValue = string.Empty;
    protected string SearchTerm
    {
        get => searchValue;
        set
        {
            // Re-renders only on an actual change, so a binding that writes back the same value
            // causes no extra render.
            if (value != searchValue)
            {
                searchValue = value;
                StateHasChanged();
            }
        }
    }

    protected string ViewCountText
    {
        // The localized format string gets the filtered count as the first argument and the total
        // as the second. For example, with 10 locations and 3 matching, the arguments are 3 and
        // 10.
        get => string.Format(System.Globalization.CultureInfo.CurrentCulture, FESharedResourceLocalizer?["Viewing"],
                             FilteredLocationItems.Count, LocationData.Locations.Count);
    }

    protected List<LocationEntity> FilteredLocationItems
    {
        get
        {
            // Searching is a case-insensitive substring match on DisplayName, so "osl" matches
            // "Oslo Office". Items with a null or empty DisplayName are dropped while searching
            // but still listed when there is no term.
            if (!string.IsNullOrEmpty(SearchTerm))
            {
                return LocationData.Locations.Where(i => !string.IsNullOrEmpty(i.DisplayName)
                                                      && i.DisplayName.Contains(SearchTerm,
                                                                                StringComparison.OrdinalIgnoreCase))
                                   .OrderBy(i => i.DisplayName)
                                   .ToList();
            }

            // A new sorted list is built on every read. Null display names sort first under the
            // default string comparer.
            return LocationData.Locations.OrderBy(i => i.DisplayName).ToList();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync().ConfigureAwait(false);
        // The authentication state is awaited first so that the token request runs after the
        // user's sign-in state has been resolved.
        await AuthenticationStateTask.ConfigureAwait(false);

        AccessTokenResult tokenResult = await TokenProvider.RequestAccessToken().ConfigureAwait(false);
        // When no token can be obtained, the anonymous client sends the same request. If that
        // client is null, nothing is loaded and LocationData stays at its default.
        if (tokenResult.TryGetToken(out AccessToken? token) == false)
        {
            if (AnonymousHostClient != null)
            {
                HttpResponseMessage getLocationsResponse =
                    await AnonymousHostClient.PostAsJsonAsync("locations",
                                                              new LocationDataRequestDto
                                                              {
                                                                  CurrentDeviceSerialNumber
                                                                      = State?.CurrentDeviceSerial,
                                                                  IsCurrentUserAdmin = State?.IsCurrentUserAdmin
                                                                                    ?? false
                                                              })
                                             .ConfigureAwait(false);
                // On failure, the response's ToString output (status and headers) is logged and
                // LocationData is left unchanged.
                if (getLocationsResponse.IsSuccessStatusCode)
                {
                    LocationDataDto? data =
                        await getLocationsResponse.Content.ReadFromJsonAsync<LocationDataDto>()
                                                  .ConfigureAwait(false);
                    // A body that deserializes to null keeps the existing data instead of clearing
                    // it.
                    if (data != null)
                    {
                        LocationData = data;
                    }
                }
                else
                {
                    DorneNoLogger.LogWarningMessage(getLocationsResponse.ToString());
                }
            }
        }
        else if (AuthenticatedHostClient != null)
        {
            // This is the authenticated path. It sends the same location request and then also
            // fetches scope tags.
            HttpResponseMessage getLocationsResponse =
                await AuthenticatedHostClient.PostAsJsonAsync("locations",
                                                              new LocationDataRequestDto
                                                              {
                                                                  CurrentDeviceSerialNumber
                                                                      = State?.CurrentDeviceSerial,
                                                                  IsCurrentUserAdmin
                                                                      = State?.IsCurrentUserAdmin ?? false
                                                              })
                                             .ConfigureAwait(false);
            if (getLocationsResponse.IsSuccessStatusCode)
            {
                LocationDataDto? data =
                    await getLocationsResponse.Content.ReadFromJsonAsync<LocationDataDto>()
                                              .ConfigureAwait(false);
                if (data != null)
                {
                    LocationData = data;
                }
            }
            else
            {
                DorneNoLogger.LogWarningMessage(getLocationsResponse.ToString());
            }

            // Unlike the location request, this call has no status check; an unsuccessful response
            // surfaces as an exception from GetFromJsonAsync, which is caught and logged as a warning.
            ScopeTagDataDto? tags = null;
            try
            {
                tags = await AuthenticatedHostClient.GetFromJsonAsync<ScopeTagDataDto>("integrations/scopetags")
                                                    .ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException is caught here. Other exceptions, such as a
                // JsonException from a malformed body, propagate out of OnInitializedAsync.
                DorneNoLogger.LogWarningMessage(ex.ToString());
            }
            // The value is null either after a caught failure or when the body is JSON null, and
            // both cases are logged the same way.
            if (tags != null)
            {
                DorneNoLogger.LogInformationMessage($"Got {tags.ScopeTags.Count} scope tags");
                ScopeTagData = tags;
            }
            else
            {
                DorneNoLogger.LogInformationMessage("No management data");
            }
        }

        // Because the earlier awaits use ConfigureAwait(false), the continuation may not be on the
        // component's context. InvokeAsync runs StateHasChanged on the renderer's context.
        await InvokeAsync(() =>
                          {
                              StateHasChanged();
                          })
           .ConfigureAwait(false);
    }

    /// <summary>
    /// Only triggers a re-render and changes no data.
    /// </summary>
    private async Task AddNewLocation()
    {
        await InvokeAsync(() =>
                          {
                              StateHasChanged();
                          })
           .ConfigureAwait(false);
    }

    private async Task OpenEditLocationDialogAsync()
    {
        // The dialog is non-modal but traps focus and prevents page scrolling, and its primary
        // button is enabled from the start.
        DialogParameters parameters = new()
                                      {
                                          Title = FESharedResourceLocalizer?["AddLocationText"],
                                          PrimaryAction = FESharedResourceLocalizer?["SaveButtonTitle"],
                                          PrimaryActionEnabled = true,
                                          Width = "300px",
                                          TrapFocus = true, Modal = false, PreventScroll = true
                                      };

        // Starts from an empty LocationEntity. LocationData is passed by reference, so the dialog
        // sees the same list the tab displays.
        EditLocationDto newLocation = new EditLocationDto
                                      { Location = new LocationEntity(), LocationData = LocationData };
        IDialogReference dialog =
            await DialogService.ShowDialogAsync<EditLocationDialog>(newLocation, parameters)
                               .ConfigureAwait(false);
        // Completes only when the dialog closes, whether it was saved or dismissed.
        DialogResult result = await dialog.Result.ConfigureAwait(false);

        // A cancelled dialog (its Cancel button still returns the content) or null Data means the
        // dialog was dismissed without saving.
        if (!result.Cancelled && result.Data != null)
        {
            EditLocationDto? newLocationResult = result.Data as EditLocationDto;
            DorneNoLogger.LogInformationMessage("Got a new location " + newLocationResult.Location?.DisplayName);
            // Once the PATCH succeeds, SaveLocationAsync adds the new item to LocationData, so it is
            // listed at once.
            await SaveLocationAsync(newLocationResult.Location).ConfigureAwait(false);

            await InvokeAsync(() =>
                              {
                                  StateHasChanged();
                              })
               .ConfigureAwait(false);
        }
        else
        {
            // This message is logged for every dismissed or data-less dialog result.
            DorneNoLogger.LogInformationMessage("Got no selected rows");
        }
    }

    protected async Task SaveLocationAsync(LocationEntity location)
    {
        // Each guard shows an error toast, logs the reason and returns without re-rendering.
        if (AuthenticationStateTask == null)
        {
            ToastService?.ShowError("Failed to save changes!");
            DorneNoLogger.LogErrorMessage("Failed to save changes! Authentication state is null");
            return;
        }

        if (TokenProvider == null)
        {
            ToastService?.ShowError("Failed to save changes!");
            DorneNoLogger.LogErrorMessage("Failed to save changes! Token Provider is null");
            return;
        }

        await AuthenticationStateTask.ConfigureAwait(false);
        AccessTokenResult tokenResult = await TokenProvider.RequestAccessToken().ConfigureAwait(false);
        // When no token is available or the authenticated client is null, nothing is sent and no
        // toast appears. Only the final re-render runs.
        if (tokenResult.TryGetToken(out AccessToken? _) && AuthenticatedHostClient != null)
        {
            HttpResponseMessage patchLocation =
                await AuthenticatedHostClient.PatchAsJsonAsync("locations", location).ConfigureAwait(false);
            if (patchLocation.IsSuccessStatusCode)
            {
                // The deserialized response body is not kept, so the list receives the same
                // location instance that was sent.
                await patchLocation.Content.ReadFromJsonAsync<LocationEntity>().ConfigureAwait(false);
                ToastService?.ShowSuccess("Location changes saved!");
                // Adding to the shared list makes the location appear in FilteredLocationItems on
                // the next render, sorted by DisplayName.
                LocationData.Locations.Add(location);
            }
            else
            {
                // The error toast includes the response's ToString output, so the user sees the
                // status code.
                ToastService?.ShowError("Failed to save changes! " + patchLocation.ToString());
                DorneNoLogger.LogWarningMessage(patchLocation.ToString());
            }
        }

        // This re-render runs on every path that gets past the guards, including a failed PATCH or
        // a missing token.
        await InvokeAsync(() =>
                          {
                              StateHasChanged();
                          })
           .ConfigureAwait(false);
    }
}
