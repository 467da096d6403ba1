/*
 * Backs a component that lists devices, filters them by text, edits and saves one device through a
 * dialog, exports the device list and fires backend update or rename triggers. OnInitializedAsync
 * fills the shared DeviceData and LocationData fields from the host API, and also
 * EnrollmentProfilesData when an access token is available. FilteredDeviceItems and ViewCountText
 * derive the visible rows from DeviceData and SearchTerm. Editing runs from
 * OpenEditDeviceDialogAsync, which hands the dialog the chosen device together with LocationData,
 * into SaveDeviceAsync, which sends a PATCH and re-renders. The two trigger methods call the
 * backend site URL from State directly, not the host API routes.
 */
using Lumagate.Data.TableStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.Localization;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.JSInterop;
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Client.Pages.Components;
using DorneNo.FE.Shared.Dto;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http.Json;
using static Microsoft.AspNetCore.Components.Web.RenderMode;

namespace DorneNo.FE.Client.ConfigTabs;

/// <summary>
/// Provide a page for managing devices
/// </summary>
public partial class DevicesTab
{
    /// <summary>
    /// Dialog service
    /// </summary>
    [Inject]
    protected IDialogService DialogService { get; set; } = default!;

    /// <summary>
    /// Location Data required
    /// </summary>
    protected LocationDataDto LocationData { get; set; } = new();

    /// <summary>
    /// Device Data required
    /// </summary>
    protected DeviceDataDto DeviceData { get; set; } = new();

    /// <summary>
    /// Enrollment Profile Data required
    /// </summary>
    protected EnrollmentProfilesDataDto EnrollmentProfilesData { get; set; } = new();

    /// <summary>
    /// Text typed into the device search box; FilteredDeviceItems and ViewCountText read it each
    /// time they are evaluated.
    /// </summary>
    protected string SearchTerm
    {
        get
        {

            return searchValue;
        }
        set
        {
            // Only a real change re-renders, so assigning the same text again does not trigger an
            // extra render.
            if (value != searchValue)
            {


                searchValue = value;
                // Re-rendering re-evaluates FilteredDeviceItems, so the list narrows as soon as
                // the term changes.
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// Backing field for SearchTerm; writing it directly skips the re-render done by the setter.
    /// </summary>
    protected string searchValue = string.Empty;

    /// <summary>
    /// Passes the filtered row count first and the total loaded device count second to the
    /// localized "Viewing" format. Evaluating it runs the whole filter again, because
    /// FilteredDeviceItems is computed on every access.
    /// </summary>
    protected string ViewCountText => string.Format(CultureInfo.CurrentCulture, FESharedResourceLocalizer?["Viewing"], FilteredDeviceItems.Count(), DeviceData.Devices.Count);

    /// <summary>
    /// Recomputed from DeviceData.Devices on every read and never cached, so any change to the
    /// device list or the search term shows up on the next render.
    /// </summary>
    protected IQueryable<DeviceItemDto> FilteredDeviceItems
    {
        get
        {


            // An empty search term skips filtering and returns every device.
            if (!string.IsNullOrEmpty(SearchTerm))
            {
                // A device matches when any of serial number, asset tag, display name, management
                // name or assigned device name contains the term, ignoring case; null or empty
                // fields never match. For example, the term "ab" matches a device whose asset tag
                // is "LAB-12". Matches are sorted by DisplayName.
                return DeviceData.Devices
                    .Where(i => (!string.IsNullOrEmpty(i.SerialNumber) && i.SerialNumber.Contains(SearchTerm, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrEmpty(i.AssetTag) && i.AssetTag.Contains(SearchTerm, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrEmpty(i.DisplayName) && i.DisplayName.Contains(SearchTerm, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrEmpty(i.ManagementName) && i.ManagementName.Contains(SearchTerm, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrEmpty(i.AssignedDeviceName) && i.AssignedDeviceName.Contains(SearchTerm, StringComparison.OrdinalIgnoreCase))

                    ).OrderBy(i => i.DisplayName).AsQueryable();
            }

            // Unfiltered path: all devices, also ordered by DisplayName, so both paths give the
            // same order.
            return DeviceData.Devices.OrderBy(i => i.DisplayName).AsQueryable();
        }
    }

    /// <summary>
    /// Load the parts...
    /// </summary>
    protected override async Task OnInitializedAsync()
    {

        // Waits for the authentication state to resolve before asking for a token, so the token
        // check sees the settled sign-in state.
        await AuthenticationStateTask.ConfigureAwait(false);

        // The token itself is discarded; it only picks the path. With a token, data is loaded
        // through AuthenticatedHostClient, enrollment profiles included. Without one,
        // AnonymousHostClient loads devices and locations only.
        if ((await TokenProvider.RequestAccessToken().ConfigureAwait(false)).TryGetToken(out var _))
        {
            if (AuthenticatedHostClient != null)
            {
                // Asks for devices on behalf of the current device serial and admin flag from
                // State, falling back to no serial and non-admin when State is null.
                var response = await AuthenticatedHostClient.PostAsJsonAsync(
                   $"devices",
                   new DeviceDataRequestDto()
                   {
                       CurrentDeviceSerialNumber = State?.CurrentDeviceSerial ?? null,
                       IsCurrentUserAdmin = State?.IsCurrentUserAdmin ?? false,
                       IgnoreLastSyncValue = true,
                       IgnoreManagedIdValue = true
                   }).ConfigureAwait(false);

                // A failed status is logged and loading goes on, so the location and profile
                // requests still run.
                if (response.IsSuccessStatusCode)
                {
                    var deviceDataDto = await response.Content.ReadFromJsonAsync<DeviceDataDto>().ConfigureAwait(false);

                    if (deviceDataDto != null)
                    {
                        // The three lists are cleared and refilled in place, so the existing
                        // DeviceData instance is kept. If the body deserializes to null, the
                        // earlier contents stay.
                        DeviceData.Devices.Clear();
                        DeviceData.Devices.AddRange(deviceDataDto.Devices);
                        DorneNoLogger.LogInformationMessage($"Added {deviceDataDto.Devices.Count} devices...");

                        DeviceData.DeviceGroupAssignments.Clear();
                        DeviceData.DeviceGroupAssignments.AddRange(deviceDataDto.DeviceGroupAssignments);
                        DorneNoLogger.LogInformationMessage($"Added {deviceDataDto.DeviceGroupAssignments.Count} device group assignments...");

                        DeviceData.DeviceGroups.Clear();
                        DeviceData.DeviceGroups.AddRange(deviceDataDto.DeviceGroups);
                        DorneNoLogger.LogInformationMessage($"Added {deviceDataDto.DeviceGroups.Count} device groups...");
                    }


                }
                else
                {
                    DorneNoLogger.LogWarningMessage(response.ToString());
                }

                // Locations load after devices whatever the device request returned.
                var locationResponse = await AuthenticatedHostClient.PostAsJsonAsync(
                    $"locations",
                    new LocationDataRequestDto()
                    {
                        CurrentDeviceSerialNumber = State?.CurrentDeviceSerial ?? null,
                        IsCurrentUserAdmin = State?.IsCurrentUserAdmin ?? false
                    }).ConfigureAwait(false);

                if (locationResponse.IsSuccessStatusCode)
                {
                    var locationDataDto = await locationResponse.Content.ReadFromJsonAsync<LocationDataDto>().ConfigureAwait(false);

                    if (locationDataDto != null)
                    {
                        // Unlike DeviceData, LocationData is swapped for the new instance. Dialogs
                        // opened later receive this latest object.
                        LocationData = locationDataDto;
                    }


                }
                else
                {
                    DorneNoLogger.LogWarningMessage(locationResponse.ToString());
                }

                //load enrollment profile data for displaying names
                EnrollmentProfilesDataDto? enrollmentProfileData = null;
                // GetFromJsonAsync throws HttpRequestException on a non-success status. That case
                // is logged and leaves enrollmentProfileData null; other exception types still
                // propagate out of initialization.
                try
                {
                    enrollmentProfileData = await AuthenticatedHostClient.GetFromJsonAsync<EnrollmentProfilesDataDto>($"integrations/enrollmentprofiles").ConfigureAwait(false);
                }
                catch (HttpRequestException ex)
                {
                    DorneNoLogger.LogWarningMessage(ex.Message);
                }

                if (enrollmentProfileData != null)
                {
                    // On failure the previous EnrollmentProfilesData stays in place, which is the
                    // empty instance from the field initializer.
                    EnrollmentProfilesData = enrollmentProfileData;
                }
                else
                {
                    DorneNoLogger.LogInformationMessage("No profile data");

                }

            }


        }
        else
        {
            // Anonymous path: the same device and location requests as above, without loading
            // enrollment profiles.
            if (AnonymousHostClient != null)
            {
                var response = await AnonymousHostClient.PostAsJsonAsync(
                   $"devices",
                   new DeviceDataRequestDto()
                   {
                       CurrentDeviceSerialNumber = State?.CurrentDeviceSerial ?? null,
                       IsCurrentUserAdmin = State?.IsCurrentUserAdmin ?? false,
                       IgnoreLastSyncValue = true,
                       IgnoreManagedIdValue = true
                   }).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    var deviceDataDto = await response.Content.ReadFromJsonAsync<DeviceDataDto>().ConfigureAwait(false);

                    if (deviceDataDto != null)
                    {
                        DeviceData.Devices.Clear();
                        DeviceData.Devices.AddRange(deviceDataDto.Devices);
                        DorneNoLogger.LogInformationMessage($"Added {deviceDataDto.Devices.Count} devices...");

                        DeviceData.DeviceGroupAssignments.Clear();
                        DeviceData.DeviceGroupAssignments.AddRange(deviceDataDto.DeviceGroupAssignments);
                        DorneNoLogger.LogInformationMessage($"Added {deviceDataDto.DeviceGroupAssignments.Count} device group assignments...");

                        DeviceData.DeviceGroups.Clear();
                        DeviceData.DeviceGroups.AddRange(deviceDataDto.DeviceGroups);
                        DorneNoLogger.LogInformationMessage($"Added {deviceDataDto.DeviceGroups.Count} device groups...");
                    }


                }
                else
                {
                    DorneNoLogger.LogWarningMessage(response.ToString());
                }


                var locationResponse = await AnonymousHostClient.PostAsJsonAsync(
                    $"locations",
                    new LocationDataRequestDto()
                    {
                        CurrentDeviceSerialNumber = State?.CurrentDeviceSerial ?? null,
                        IsCurrentUserAdmin = State?.IsCurrentUserAdmin ?? false
                    }).ConfigureAwait(false);

                if (locationResponse.IsSuccessStatusCode)
                {
                    var locationDataDto = await locationResponse.Content.ReadFromJsonAsync<LocationDataDto>().ConfigureAwait(false);

                    if (locationDataDto != null)
                    {
                        LocationData = locationDataDto;
                    }


                }
                else
                {
                    DorneNoLogger.LogWarningMessage(locationResponse.ToString());
                }

              
            }
        }



        // The earlier awaits use ConfigureAwait(false), so the re-render is sent back through the
        // component's dispatcher with InvokeAsync. Data loaded after the first render only appears
        // once this runs.
        await InvokeAsync(() =>
        {



            StateHasChanged();


        }).ConfigureAwait(false);



    }

    /// <summary>
    /// Asks the host for an export, then has the browser download it through the JavaScript
    /// function triggerFileDownload.
    /// </summary>
    private async Task ExportDeviceDetailsAsync()
    {

        try
        {
            if (AuthenticatedHostClient != null)
            {

                // The response body is taken as the path or URL of the generated file; an empty
                // body counts as failure.
                var filePath = await AuthenticatedHostClient.GetStringAsync("export/devices").ConfigureAwait(false);

                if (!string.IsNullOrEmpty(filePath))
                {

                    // The file name is the text after the last '/'. For example,
                    // "exports/devices.xlsx" gives "devices.xlsx".
                    var fileName = filePath.Split('/', StringSplitOptions.TrimEntries).LastOrDefault() ?? "Devices.xlsx";

                    if (JS != null)
                    {
                        // Passes the file name and the full path to the script, which performs the
                        // download.
                        await JS.InvokeVoidAsync("triggerFileDownload", fileName, filePath).ConfigureAwait(false);

                    }
                    else
                    {
                        DorneNoLogger.LogWarningMessage($"Couldn't generate device export!");
                        ToastService?.ShowWarning("Couldn't generate device export!");

                    }

                }
                else
                {
                    DorneNoLogger.LogWarningMessage($"Couldn't generate device export!");
                    ToastService?.ShowWarning("Couldn't generate device export!");

                }
            }
            else
            {
                DorneNoLogger.LogWarningMessage($"Couldn't generate device export!");
                ToastService?.ShowWarning("Couldn't generate device export!");

            }
        }
        catch (AccessTokenNotAvailableException ex)
        {
            // The token could not be acquired, so Redirect sends the browser to sign in instead of
            // showing an error.
            ex.Redirect();
        }
        catch (Exception ex)
        {
            // Any other failure, including a non-success status from GetStringAsync, is logged and
            // shown as a warning toast.
            DorneNoLogger.LogErrorMessage(ex, ex.Message);

            ToastService?.ShowWarning("Failed to generate device export!");
        }

    }

    /// <summary>
    /// Fires the backend's TriggerDeviceUpdate endpoint with a plain GET through the anonymous
    /// client.
    /// </summary>
    private async Task TriggerBackendUpdateAsync()
    {

        try
        {
            if (AnonymousHostClient != null)
            {


                // Without a configured backend URL, or without the anonymous client, control falls
                // through to the warning toast further down.
                if (!string.IsNullOrEmpty(State?.Configuration?.BESiteUrl))
                {

                    // Removes every "/api/" segment and any trailing slashes, then appends
                    // "/api/TriggerDeviceUpdate". For example, a base of X/api/ becomes
                    // X/api/TriggerDeviceUpdate, and X/ also becomes X/api/TriggerDeviceUpdate.
                    var functionUrl = State.Configuration.BESiteUrl.Replace("/api/", string.Empty, StringComparison.OrdinalIgnoreCase).TrimEnd('/') + "/api/TriggerDeviceUpdate";

                    var request = new HttpRequestMessage(HttpMethod.Get, new Uri(functionUrl)); ;
                    // In no-cors mode the browser returns an opaque response, so the real status
                    // cannot be read.
                    request.SetBrowserRequestMode(Microsoft.AspNetCore.Components.WebAssembly.Http.BrowserRequestMode.NoCors);
                    var trigger = await AnonymousHostClient.SendAsync(request).ConfigureAwait(false);


                    // Status 0 is what an opaque no-cors response reports, so it is treated as
                    // success along with real 2xx codes.
                    if (trigger.IsSuccessStatusCode || trigger.StatusCode == 0)
                    {
                        ToastService?.ShowSuccess("Triggered a device update cycle!");
                    }
                    else
                    {
                        ToastService?.ShowWarning("Failed to trigger a device update cycle!");
                    }


                    request.Dispose();
                    // Returning here stops the fallback warning below from also showing after a
                    // handled attempt.
                    return;
                }
            }

            // Reached only when the client or the backend URL is missing.
            ToastService?.ShowWarning("Failed to trigger a device update cycle!");
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException is caught here; other exceptions, such as a malformed URL
            // from the Uri constructor, propagate to the caller.
            DorneNoLogger.LogErrorMessage(ex, ex.Message);
            ToastService?.ShowWarning("Failed to trigger a device update cycle!");
        }



    }

    /// <summary>
    /// Same flow as TriggerBackendUpdateAsync, but it calls TriggerDeviceRename instead.
    /// </summary>
    private async Task TriggerDeviceRenameAsync()
    {

        try
        {
            if (AnonymousHostClient != null)
            {


                // When the client or the URL is missing, this method returns without showing any
                // toast.
                if (!string.IsNullOrEmpty(State?.Configuration?.BESiteUrl))
                {

                    // Builds the URL the same way as the update trigger, ending in
                    // "/api/TriggerDeviceRename".
                    var functionUrl = State.Configuration.BESiteUrl.Replace("/api/", string.Empty, StringComparison.OrdinalIgnoreCase).TrimEnd('/') + "/api/TriggerDeviceRename";

                    var request = new HttpRequestMessage(HttpMethod.Get, new Uri(functionUrl)); ;
                    request.SetBrowserRequestMode(Microsoft.AspNetCore.Components.WebAssembly.Http.BrowserRequestMode.NoCors);
                    var trigger = await AnonymousHostClient.SendAsync(request).ConfigureAwait(false);


                    // Status 0 comes from the opaque no-cors response and counts as success.
                    if (trigger.IsSuccessStatusCode || trigger.StatusCode == 0)
                    {
                        ToastService?.ShowSuccess("Triggered a device rename cycle!");
                    }
                    else
                    {
                        ToastService?.ShowWarning("Failed to trigger a device rename cycle!");
                    }


                    request.Dispose();
                }
            }
        }
        catch (HttpRequestException ex)
        {
            DorneNoLogger.LogErrorMessage(ex, ex.Message);
            ToastService?.ShowWarning("Failed to trigger a device rename cycle!");
        }



    }

    /// <summary>
    /// Opens the edit dialog for one device and, when the user confirms, saves the returned device.
    /// </summary>
    private async Task OpenEditDeviceDialogAsync(DeviceItemDto device)
    {
        // The dialog is non-modal but traps focus; the primary button label comes from the
        // localized "SaveButtonTitle".
        var parameters = new DialogParameters()
        {
            Title = "Edit Device",
            PrimaryAction = FESharedResourceLocalizer?["SaveButtonTitle"],
            PrimaryActionEnabled = true,
            Width = "300px",
            TrapFocus = true,
            Modal = false,
            PreventScroll = true
        };

        // The dialog gets the same device instance shown in the list, plus the current
        // LocationData for choosing a location.
        var editDeviceDto = new EditDeviceDto() { Device = device, LocationData = LocationData };

        var dialog = await DialogService.ShowDialogAsync<EditDeviceDialog>(editDeviceDto, parameters).ConfigureAwait(false);

        var result = await dialog.Result.ConfigureAwait(false);

        // A null result counts as not cancelled, so it goes on to the data check and ends in the
        // warning log.
        if (result?.Cancelled != true)
        {
            if (result?.Data != null)
            {
                // Data of any type other than EditDeviceDto becomes null here and also ends in the
                // warning log.
                var editDevice = result.Data as EditDeviceDto;

                if (editDevice != null)
                {
                    DorneNoLogger.LogInformationMessage($"Got a device assigned to location {editDevice.Device.LocationRowKey}");

                    // The save is awaited before the re-render, so the success or error toast and
                    // the refreshed list appear together.
                    await SaveDeviceAsync(editDevice.Device).ConfigureAwait(false);

                    await InvokeAsync(() =>
                    {
                        StateHasChanged();
                    }).ConfigureAwait(false);

                    return;
                }
            }

            DorneNoLogger.LogWarningMessage("Got no device data to save");
        }
    }

    /// <summary>
    /// Sends the device to the host with PATCH and reports the outcome in a toast.
    /// </summary>
    protected async Task SaveDeviceAsync(DeviceItemDto device)
    {

        // Both guards stop before any request, showing an error toast and logging which dependency
        // was missing.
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

        // Without a token nothing is sent and no message is shown; the method only re-renders.
        if ((await TokenProvider.RequestAccessToken().ConfigureAwait(false)).TryGetToken(out var accessToken))
        {
            if (AuthenticatedHostClient != null)
            {
                var response = await AuthenticatedHostClient.PatchAsJsonAsync($"devices", device).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    // The returned device is read but discarded, so the list keeps showing the
                    // values held by the passed instance.
                    await response.Content.ReadFromJsonAsync<DeviceItemDto>().ConfigureAwait(false);

                    ToastService?.ShowSuccess("Device changes saved!");


                }
                else
                {

                    // The error toast includes the response's ToString text, so status details
                    // reach the user.
                    ToastService?.ShowError("Failed to save changes! " + response.ToString());

                
                    DorneNoLogger.LogWarningMessage(response.ToString());
               
                }
            }
            else
            {
                ToastService?.ShowError("Failed to save changes!");
                DorneNoLogger.LogWarningMessage($"Failed to save changes!");
            }
        }

        // Re-renders through the dispatcher whether the save succeeded or not, because the awaits
        // above use ConfigureAwait(false).
        await InvokeAsync(() =>
        {
            StateHasChanged();
        }).ConfigureAwait(false);


    }

}
