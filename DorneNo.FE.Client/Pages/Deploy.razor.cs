/*
 * Code-behind for a deployment request form that collects a location, a set of apps and a set of
 * devices, then posts the request to the host. OnParametersSetAsync loads locations once and picks
 * a default selection. The two dialog openers each fetch backend data into a shared
 * SelectedAppData or SelectedDeviceData object, show a dialog, and rebuild the selected lists from
 * the row keys it returns. On the signed-in path they first collect Graph app or device IDs to
 * send with the request. HandleValidSubmit validates the selections and posts the form. Each
 * backend call uses the authenticated client when an access token is available and the anonymous
 * client otherwise.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using Lumagate.Data.TableStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.Identity.Web;
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Client.Pages.Components;
using DorneNo.FE.Shared.Dto;

namespace DorneNo.FE.Client.Pages;

public partial class Deploy : ClientPageBase
{
    #region Dialogs

    /// <summary>
    /// Gets or sets the dialog service for showing dialogs.
    /// </summary>
    [Inject]
    protected IDialogService? DialogService { get; set; }

    /// <summary>
    /// Set only after location data has been parsed, so OnParametersSetAsync retries the whole load
    /// on every parameter set until one attempt succeeds.
    /// </summary>
    private bool isDataLoaded { get; set; }

    /// <summary>
    /// True while OpenDevicesDialogAsync fetches device data; reset to false just before the dialog
    /// is shown, whether or not the fetch succeeded.
    /// </summary>
    private bool isDevicesDialogLoading { get; set; }

    /// <summary>
    /// True while OpenAppsDialogAsync fetches app data; reset to false just before the dialog is
    /// shown, whether or not the fetch succeeded.
    /// </summary>
    private bool isAppsDialogLoading { get; set; }

    #endregion Dialogs

    /// <summary>
    /// Loads the location list and chooses the initial location. It posts the current device serial
    /// and admin flag to "locations" with either the anonymous or the authenticated client,
    /// depending on whether a token can be obtained. Any exception is logged and swallowed, leaving
    /// isDataLoaded false so the next parameter set tries again.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        try
        {
            if (!isDataLoaded)
            {
                // The list is rebuilt from scratch on each attempt so a retry does not add the
                // default entry twice; until data arrives the default is the only option.
                Locations.Clear();
                Locations.Add(DefaultLocation);
                // Only replaces a null selection; the property starts as a "none" entity, so a
                // prior choice survives a retry.
                SelectedLocation ??= DefaultLocation;

                if (AuthenticationStateTask is not null)
                {
                    // The result is discarded; the await only makes the token request below wait
                    // until the authentication state task has completed.
                    _ = await AuthenticationStateTask.ConfigureAwait(false);
                }

                if (TokenProvider is not null)
                {
                    var accessTokenResult = await TokenProvider
                        .RequestAccessToken()
                        .ConfigureAwait(false);

                    // No token means the anonymous client is used and the "My" location fields
                    // decide the selection; with a token the authenticated client is used and the
                    // "Device" fields decide it.
                    if (!accessTokenResult.TryGetToken(out _))
                    {
                        if (AnonymousHostClient is not null)
                        {
                            var response = await AnonymousHostClient
                                .PostAsJsonAsync(
                                    "locations",
                                    new LocationDataRequestDto()
                                    {
                                        CurrentDeviceSerialNumber = State?.CurrentDeviceSerial,
                                        IsCurrentUserAdmin = State?.IsCurrentUserAdmin ?? false
                                    })
                                .ConfigureAwait(false);

                            if (response.IsSuccessStatusCode)
                            {
                                var locationData = await response
                                    .Content.ReadFromJsonAsync<LocationDataDto>()
                                    .ConfigureAwait(false);

                                if (locationData is not null)
                                {
                                    LocationData = locationData;
                                    DorneNoLogger.LogInformationMessage(
                                        $"Got {LocationData.Locations.Count} locations");
                                    Locations.Clear();
                                    Locations.Add(DefaultLocation);
                                    // Locations with an empty display name are dropped and the
                                    // rest are sorted by name after the default entry, e.g. [B,
                                    // "", A] yields [Default, A, B].
                                    Locations.AddRange(
                                        LocationData.Locations
                                            .Where(i => !string.IsNullOrEmpty(i.DisplayName))
                                            .OrderBy(i => i.DisplayName));

                                    // Selection priority is the last used location, then the
                                    // assigned location, then the default.
                                    if (LocationData.MyLastUsedLocation is not null)
                                    {
                                        SelectedLocation = LocationData.MyLastUsedLocation;
                                    }
                                    else
                                    {
                                        if (LocationData.MyAssignedLocation is not null)
                                        {
                                            SelectedLocation = LocationData.MyAssignedLocation;
                                        }
                                        else
                                        {
                                            SelectedLocation = DefaultLocation;
                                        }
                                    }

                                    // The chosen row key is pushed into both dialog data objects
                                    // so a dialog opened before any manual change starts at the
                                    // same location.
                                    SelectedDeviceData.LocationData = LocationData;
                                    SelectedDeviceData.SelectedLocationRow
                                        = SelectedLocation.RowKey;
                                    SelectedAppData.SelectedLocationRow
                                        = SelectedLocation.RowKey;

                                    isDataLoaded = true;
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
                        if (AuthenticatedHostClient is not null)
                        {
                            var response = await AuthenticatedHostClient
                                .PostAsJsonAsync("locations", new LocationDataRequestDto()
                                {
                                    CurrentDeviceSerialNumber = State?.CurrentDeviceSerial,
                                    IsCurrentUserAdmin = State?.IsCurrentUserAdmin ?? false
                                })
                                .ConfigureAwait(false);

                            if (response.IsSuccessStatusCode)
                            {
                                var locationData =
                                    await response.Content
                                        .ReadFromJsonAsync<LocationDataDto>()
                                        .ConfigureAwait(false);

                                if (locationData is not null)
                                {
                                    LocationData = locationData;
                                    DorneNoLogger.LogInformationMessage(
                                        $"Got {LocationData.Locations.Count} locations");
                                    Locations.Clear();
                                    Locations.Add(DefaultLocation);
                                    Locations.AddRange(
                                        LocationData.Locations
                                            .Where(i =>
                                                !string.IsNullOrEmpty(
                                                    i.DisplayName))
                                            .OrderBy(i => i.DisplayName));

                                    // Same priority as the anonymous branch, but using the
                                    // device's last used and assigned locations.
                                    if (LocationData.DeviceLastUsedLocation
                                        is not null)
                                    {
                                        SelectedLocation
                                            = LocationData
                                                .DeviceLastUsedLocation;
                                    }
                                    else
                                    {
                                        if (LocationData
                                                .DeviceAssignedLocation is not null)
                                        {
                                            SelectedLocation
                                                = LocationData
                                                    .DeviceAssignedLocation;
                                        }
                                        else
                                        {
                                            SelectedLocation
                                                = DefaultLocation;
                                        }
                                    }

                                    SelectedDeviceData.LocationData = LocationData;
                                    SelectedDeviceData.SelectedLocationRow
                                        = SelectedLocation.RowKey;
                                    SelectedAppData.SelectedLocationRow
                                        = SelectedLocation.RowKey;

                                    isDataLoaded = true;
                                }
                                else
                                {
                                    DorneNoLogger.LogWarningMessage(
                                        "Failed to parse location data");
                                }
                            }
                            else
                            {
                                DorneNoLogger.LogWarningMessage(
                                    "Failed to get location data: " +
                                    response.Content);
                            }
                        }
                    }

                    // Re-renders whenever a token provider exists, even if the load failed, so the
                    // view reflects whatever Locations now holds.
                    await InvokeAsync(() =>
                    {
                        StateHasChanged();
                    })
                        .ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            DorneNoLogger.LogErrorMessage(
                ex, "Error loading deploy form: " + ex.Message);
        }
    }

    /// <summary>
    /// Handler for when the selected location changes.
    /// </summary>
    /// <param name="locationEntity">The newly selected location.</param>
    private async Task SelectedLocationOptionChanged(LocationEntity locationEntity)
    {
        // Only the page's selection changes here; the dialog data objects pick up the new row key
        // when a dialog is next opened.
        SelectedLocation = locationEntity;
        await InvokeAsync(() =>
        {
            StateHasChanged();
        })
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Opens the select apps modal dialog.
    /// </summary>
    private async Task OpenAppsDialogAsync()
    {
        // Fetches app data for the selected location, shows SelectSppsDialog-style selection with
        // SelectedAppData as its content, and on close replaces the selected row keys and
        // SelectedApps. A failure while fetching is logged and the dialog still opens with
        // whatever AppData SelectedAppData already held.
        try
        {
            isAppsDialogLoading = true;

            // An empty or missing row key falls back to the default location so the row key sent
            // to the host is never empty.
            if (string.IsNullOrEmpty(SelectedLocation?.RowKey))
            {
                SelectedLocation = DefaultLocation;
            }
            SelectedAppData.SelectedLocationRow
                = SelectedLocation.RowKey;
            SelectedAppData.CurrentDeviceSerial
                = State?.CurrentDeviceSerial ?? string.Empty;
            SelectedAppData.IsCurrentUserAdmin
                = State?.IsCurrentUserAdmin ?? false;

            // Timing covers the auth wait, token request, any Graph lookup and the backend call,
            // and is logged only when no exception occurs.
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            if (AuthenticationStateTask is not null)
            {
                _ = await AuthenticationStateTask.ConfigureAwait(false);
            }

            if (TokenProvider is not null)
            {
                var accessTokenResult = await TokenProvider
                    .RequestAccessToken()
                    .ConfigureAwait(false);

                // Without a token the request carries no Graph app IDs; only the authenticated
                // branch queries Graph first.
                if (!accessTokenResult.TryGetToken(out _))
                {
                    if (AnonymousHostClient is not null)
                    {
                        var response = await AnonymousHostClient
                            .PostAsJsonAsync(
                                "apps",
                                new AppDataRequestDto()
                                {
                                    CurrentDeviceSerialNumber
                                        = State?.CurrentDeviceSerial,
                                    IsCurrentUserAdmin
                                        = State?.IsCurrentUserAdmin ?? false,
                                    SelectedLocationRow
                                        = SelectedLocation is not null
                                            ? SelectedLocation.RowKey
                                            : "none"
                                })
                            .ConfigureAwait(false);

                        if (response.IsSuccessStatusCode)
                        {
                            var appData = await response.Content
                                .ReadFromJsonAsync<AppDataDto>()
                                .ConfigureAwait(false);

                            if (appData is not null)
                            {
                                SelectedAppData.AppData = appData;
                            }
                        }
                        else
                        {
                            DorneNoLogger
                                .LogErrorMessage(response.ToString());
                        }
                    }
                }
                else
                {
                    if (AuthenticatedHostClient is not null)
                    {
                        // Graph lookup errors are caught inside GetAvailableApps, so this yields
                        // an empty or partial list rather than throwing.
                        var availableAppIds = await GetAvailableApps()
                            .ConfigureAwait(false);

                        var response = await AuthenticatedHostClient
                            .PostAsJsonAsync(
                                "apps",
                                new AppDataRequestDto()
                                {
                                    CurrentDeviceSerialNumber
                                        = State?.CurrentDeviceSerial,
                                    IsCurrentUserAdmin
                                        = State?.IsCurrentUserAdmin ?? false,
                                    AvailableGraphAppIds = availableAppIds,
                                    SelectedLocationRow
                                        = SelectedLocation is not null
                                            ? SelectedLocation.RowKey
                                            : "none"
                                })
                            .ConfigureAwait(false);

                        if (response.IsSuccessStatusCode)
                        {
                            var appData = await response.Content
                                .ReadFromJsonAsync<AppDataDto>()
                                .ConfigureAwait(false);

                            if (appData is not null)
                            {
                                SelectedAppData.AppData = appData;
                            }
                        }
                        else
                        {
                            DorneNoLogger
                                .LogErrorMessage(response.ToString());
                        }
                    }
                }
            }

            // Reached only if nothing above threw; otherwise the catch logs and this count line is
            // skipped.
            stopWatch.Stop();
            DorneNoLogger.LogInformationMessage(
                $"Got {SelectedAppData.AppData.Apps.Count} backend apps in {stopWatch.ElapsedMilliseconds}ms");
        }
        catch (Exception ex)
        {
            DorneNoLogger.LogErrorMessage(
                ex,
                "Error loading select apps dialog: " + ex.Message);
        }

        // Cleared outside the try so the loading state ends even after an exception.
        isAppsDialogLoading = false;

        // The primary button title falls back to "Save" when no localizer is present.
        var parameters = new DialogParameters
        {
            PrimaryAction = FESharedResourceLocalizer?["SaveButtonTitle"] ?? "Save",
            PrimaryActionEnabled = true,
            Width = "900px",
            TrapFocus = true,
            Modal = false,
            PreventScroll = true
        };

        // Open the select apps dialog
        var dialog = await (DialogService?
            .ShowDialogAsync<SelectAppsDialog>(
                SelectedAppData,
                parameters))
            .ConfigureAwait(false);

        // Waits until the dialog is closed.
        var result = await dialog.Result
            .ConfigureAwait(false);

        // A close with no data leaves the current selection untouched and only logs.
        if (result.Data is not null)
        {
            // The `as` cast gives null for any other type, which turns into an empty row list and
            // a new AppData below.
            var selectedAppData = result.Data as SelectedAppDataDto;

            DorneNoLogger.LogInformationMessage(
                $"Got {selectedAppData?.SelectedAppRows?.Count} selected app rows");
            deployRequestFormDataDto.SelectedAppRows
                = selectedAppData?.SelectedAppRows ?? [];
            AppData = selectedAppData?.AppData ?? new();

            // Rebuilds SelectedApps from the returned row keys; keys with no matching app are
            // dropped, e.g. rows ["a","b"] with only app "a" present give one selected app.
            SelectedApps.Clear();
            foreach (var row in deployRequestFormDataDto.SelectedAppRows)
            {
                // If several apps share a row key, the first one in the list is taken.
                AppEntity? app =
                    AppData?.Apps?.FirstOrDefault(i => i.RowKey == row);
                if (app is not null)
                {
                    SelectedApps.Add(app);
                }
            }

            await InvokeAsync(() =>
            {
                StateHasChanged();
            })
                .ConfigureAwait(false);
        }
        else
        {
            DorneNoLogger
                .LogInformationMessage("Got no selected app rows");
        }
    }

    /// <summary>
    /// Gets available apps from Graph for the select apps dialog.
    /// </summary>
    private async Task<List<string>> GetAvailableApps()
    {
        // Returned as is even after an error, so callers get the IDs gathered up to that point.
        var availableAppIds =
            new List<string>();
        try
        {
            Stopwatch stopwatch = new();
            stopwatch.Start();

            var scope =
                new List<string>
                {
                    "https://graph.microsoft.com/DeviceManagementApps.Read.All"
                };
            if (GraphAuthenticationProvider is not null)
            {
                // The scope is set on the provider before the Graph call so the token it requests
                // covers reading device management apps.
                GraphAuthenticationProvider.Scopes = scope;
                if (GraphServiceClient is not null)
                {
                    var mobileApps = await GraphServiceClient
                        .DeviceAppManagement.MobileApps
                        .GetAsync(requestConfiguration =>
                        {
                            // Only iOS VPP apps are requested and only their id property is
                            // selected.
                            requestConfiguration.QueryParameters
                                .Filter = "isOf('microsoft.graph.iosVppApp')";
                            requestConfiguration.QueryParameters
                                .Select = ["id"];
                        })
                        .ConfigureAwait(false);

                    if (mobileApps is not null)
                    {
                        var pageIterator = Microsoft.Graph
                            .PageIterator<
                                Microsoft.Graph.Models.MobileApp,
                                Microsoft.Graph.Models
                                    .MobileAppCollectionResponse
                            >.CreatePageIterator(
                                GraphServiceClient,
                                mobileApps,
                                // Callback executed for each item in
                                // the collection
                                (app) =>
                                {
                                    // Entries without an id are skipped, so the list holds
                                    // only non-empty strings.
                                    if (!string.IsNullOrEmpty(
                                        app?.Id))
                                    {
                                        availableAppIds.Add(
                                            app.Id);
                                    }

                                    // Returning true tells the iterator to continue to the next
                                    // item.
                                    return true;
                                }
                            );

                        // If a next link exists, iterate the
                        // next page and repeat.
                        await pageIterator.IterateAsync()
                            .ConfigureAwait(false);
                    }
                }
            }

            stopwatch.Stop();
            DorneNoLogger.LogInformationMessage(
                $"Got {availableAppIds.Count} Graph apps in {stopwatch.ElapsedMilliseconds}ms");
        }
        catch (Exception ex)
        {
            DorneNoLogger.LogErrorMessage(
                ex,
                "Error getting Graph app IDs for select apps dialog: " +
                ex.Message);
        }

        return availableAppIds;
    }

    /// <summary>
    /// Opens the select devices modal dialog.
    /// </summary>
    private async Task OpenDevicesDialogAsync()
    {
        // Works the same way as OpenAppsDialogAsync, but for devices: it fetches device data for
        // the selected location, shows SelectDevicesDialog and rebuilds SelectedDevices from the
        // returned row keys.
        try
        {
            isDevicesDialogLoading = true;

            // An empty or missing row key falls back to the default location before it is copied
            // into SelectedDeviceData.
            if (string.IsNullOrEmpty(SelectedLocation?.RowKey))
            {
                SelectedLocation = DefaultLocation;
            }
            SelectedDeviceData.SelectedLocationRow
                = SelectedLocation.RowKey;
            SelectedDeviceData.CurrentDeviceSerial
                = State?.CurrentDeviceSerial;
            SelectedDeviceData.IsCurrentUserAdmin
                = State?.IsCurrentUserAdmin ?? false;

            // Timing covers the auth wait, token request, any Graph lookup and the backend call.
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            if (AuthenticationStateTask is not null)
            {
                _ = await AuthenticationStateTask.ConfigureAwait(false);
            }

            if (TokenProvider is not null)
            {
                var accessTokenResult = await TokenProvider
                    .RequestAccessToken()
                    .ConfigureAwait(false);

                // The anonymous request carries no Graph device IDs; only the authenticated branch
                // queries Graph.
                if (!accessTokenResult.TryGetToken(out _))
                {
                    if (AnonymousHostClient is not null)
                    {
                        var response = await AnonymousHostClient
                            .PostAsJsonAsync(
                                "devices",
                                new DeviceDataRequestDto()
                                {
                                    CurrentDeviceSerialNumber
                                        = State?.CurrentDeviceSerial,
                                    IsCurrentUserAdmin
                                        = State?.IsCurrentUserAdmin ?? false,
                                    SelectedLocationRow
                                        = SelectedLocation is not null
                                            ? SelectedLocation.RowKey
                                            : "none"
                                })
                            .ConfigureAwait(false);

                        if (response.IsSuccessStatusCode)
                        {
                            var deviceData = await response.Content
                                .ReadFromJsonAsync<DeviceDataDto>()
                                .ConfigureAwait(false);

                            if (deviceData is not null)
                            {
                                SelectedDeviceData.DeviceData = deviceData;
                            }
                        }
                        else
                        {
                            DorneNoLogger
                                .LogErrorMessage(response.ToString());
                        }
                    }
                }
                else
                {
                    if (AuthenticatedHostClient is not null)
                    {
                        // Errors are caught inside GetAvailableDevices, so this yields an empty or
                        // partial list rather than throwing.
                        var availableDeviceIds = await GetAvailableDevices()
                            .ConfigureAwait(false);

                        var response = await AuthenticatedHostClient
                            .PostAsJsonAsync(
                                "devices",
                                new DeviceDataRequestDto()
                                {
                                    CurrentDeviceSerialNumber
                                        = State?.CurrentDeviceSerial,
                                    IsCurrentUserAdmin
                                        = State?.IsCurrentUserAdmin ?? false,
                                    AvailableGraphDeviceIds = availableDeviceIds,
                                    SelectedLocationRow
                                        = SelectedLocation is not null
                                            ? SelectedLocation.RowKey
                                            : "none"
                                })
                            .ConfigureAwait(false);

                        if (response.IsSuccessStatusCode)
                        {
                            var deviceData = await response.Content
                                .ReadFromJsonAsync<DeviceDataDto>()
                                .ConfigureAwait(false);

                            if (deviceData is not null)
                            {
                                SelectedDeviceData.DeviceData = deviceData;
                            }
                        }
                        else
                        {
                            DorneNoLogger
                                .LogErrorMessage(response.ToString());
                        }
                    }
                }
            }

            // Skipped when an exception occurred above; the catch logs instead.
            stopWatch.Stop();
            DorneNoLogger.LogInformationMessage(
                $"Got {SelectedDeviceData.DeviceData.Devices.Count} backend devices in {stopWatch.ElapsedMilliseconds}ms");
        }
        catch (Exception ex)
        {
            DorneNoLogger.LogErrorMessage(
                ex,
                "Error loading select devices dialog: " + ex.Message);
        }

        // Cleared outside the try so the loading state ends even after an exception.
        isDevicesDialogLoading = false;

        var parameters = new DialogParameters
        {
            PrimaryAction = FESharedResourceLocalizer?["SaveButtonTitle"] ?? "Save",
            PrimaryActionEnabled = true,
            Width = "900px",
            TrapFocus = true,
            Modal = false,
            PreventScroll = true
        };

        // Open the select devices dialog
        var dialog = await (DialogService?
            .ShowDialogAsync<SelectDevicesDialog>(
                SelectedDeviceData,
                parameters))
            .ConfigureAwait(false);

        // Waits until the dialog is closed.
        var result = await dialog.Result
            .ConfigureAwait(false);

        // A close with no data keeps the current device selection and only logs.
        if (result.Data is not null)
        {
            // Any other result type becomes null here, so the row list becomes empty and
            // DeviceData is reset.
            var selectedDeviceData = result.Data as SelectedDeviceDataDto;

            DorneNoLogger.LogInformationMessage(
                $"Got {selectedDeviceData?.SelectedDeviceRows?.Count} selected device rows");
            deployRequestFormDataDto.SelectedDeviceRows
                = selectedDeviceData?.SelectedDeviceRows ?? [];
            DeviceData = selectedDeviceData?.DeviceData ?? new();

            // Row keys without a matching device in the returned DeviceData are dropped; if
            // several devices share a key, the first wins.
            SelectedDevices.Clear();
            foreach (var row in deployRequestFormDataDto.SelectedDeviceRows)
            {
                DeviceItemDto? device =
                    DeviceData?.Devices?.FirstOrDefault(i => i.RowKey == row);
                if (device is not null)
                {
                    SelectedDevices.Add(device);
                }
            }

            await InvokeAsync(() =>
            {
                StateHasChanged();
            })
                .ConfigureAwait(false);
        }
        else
        {
            DorneNoLogger
                .LogInformationMessage("Got no selected device rows");
        }
    }

    /// <summary>
    /// Gets available managed device IDs from Graph for the select devices dialog.
    /// </summary>
    private async Task<List<string>> GetAvailableDevices()
    {
        // Returned even after an error, holding whatever IDs were collected before the failure.
        var availableDeviceIds =
            new List<string>();
        try
        {
            Stopwatch stopwatch = new();
            stopwatch.Start();

            var scope =
                new List<string>
                {
                    "https://graph.microsoft.com/DeviceManagementManagedDevices.Read.All"
                };
            if (GraphAuthenticationProvider is not null)
            {
                // Sets the scope needed to read managed devices before the Graph call; unlike the
                // app query, no type filter is applied.
                GraphAuthenticationProvider.Scopes = scope;
                if (GraphServiceClient is not null)
                {
                    var managedDevices = await GraphServiceClient
                        .DeviceManagement.ManagedDevices
                        .GetAsync(requestConfiguration =>
                        {
                            // Only the id property is requested for each managed device.
                            requestConfiguration.QueryParameters
                                .Select = ["id"];
                        })
                        .ConfigureAwait(false);

                    if (managedDevices is not null)
                    {
                        var pageIterator = Microsoft.Graph
                            .PageIterator<
                                Microsoft.Graph.Models.ManagedDevice,
                                Microsoft.Graph.Models
                                    .ManagedDeviceCollectionResponse
                            >.CreatePageIterator(
                                GraphServiceClient,
                                managedDevices,
                                // Callback executed for each item in
                                // the collection
                                (managedDevice) =>
                                {
                                    // Devices without an id are skipped, so the list holds only
                                    // non-empty strings.
                                    if (!string.IsNullOrEmpty(
                                        managedDevice?.Id))
                                    {
                                        availableDeviceIds.Add(
                                            managedDevice.Id);
                                    }

                                    // Returning true keeps the iterator going through every item
                                    // and page.
                                    return true;
                                }
                            );

                        // If a next link exists, iterate the
                        // next page and repeat.
                        await pageIterator.IterateAsync()
                            .ConfigureAwait(false);
                    }
                }
            }

            stopwatch.Stop();
            DorneNoLogger.LogInformationMessage(
                $"Got {availableDeviceIds.Count} Graph devices in {stopwatch.ElapsedMilliseconds}ms");
        }
        catch (Exception ex)
        {
            DorneNoLogger.LogErrorMessage(
                ex,
                "Error getting Graph device IDs for select devices dialog: " +
                ex.Message);
        }

        return availableDeviceIds;
    }

    /// <summary>
    /// List.Remove drops the first entry equal to the given app, if any.
    /// </summary>
    private void DeselectApp(AppEntity app)
    {
        SelectedApps.Remove(app);
    }
    /// <summary>
    /// List.Remove drops the first entry equal to the given device, if any.
    /// </summary>
    private void DeselectDevice(DeviceItemDto device)
    {
        SelectedDevices.Remove(device);
    }

    /// <summary>
    /// Builds the deploy request from the current page state, validates it, and posts it to
    /// "deployrequests". If validation fails, nothing is sent. On success the page navigates to the
    /// root; "Submitted" is logged whether or not the post succeeded.
    /// </summary>
    public async Task HandleValidSubmit()
    {
        // An empty row key leaves whatever LocationRowKey the request already had.
        if (!string.IsNullOrEmpty(SelectedLocation?.RowKey))
        {
            deployRequestFormDataDto.Request.LocationRowKey = SelectedLocation.RowKey;
        }

        // Row keys are rebuilt from SelectedApps, overriding what the dialog stored, so
        // deselections made on the page are respected; duplicates collapse, e.g. [a, a, b] gives
        // [a, b].
        deployRequestFormDataDto.SelectedAppRows =
        [
            .. SelectedApps
                .Select(i => i.RowKey)
                .Distinct()
        ];

        // Devices with an empty row key are left out before de-duplication.
        deployRequestFormDataDto.SelectedDeviceRows =
        [
            .. SelectedDevices
                .Where(i => !string.IsNullOrEmpty(i.RowKey))
                .Select(i => i.RowKey)
                .Distinct()!
        ];

        deployRequestFormDataDto.SerialNumber =
            State?.CurrentDeviceSerial;

        // Earlier messages are cleared so only the current errors are shown.
        customValidation?.ClearErrors();
        var errors =
            new Dictionary<string, List<string>>();

        if (SelectedApps.Count == 0)
        {
            errors.Add(
                nameof(deployRequestFormDataDto.SelectedAppRows),
                [FESharedResourceLocalizer?["ChooseAppsError"] ?? ""]);
        }

        // A device selection is not required when the current device serial is known, since the
        // request then targets that serial.
        if (SelectedDevices.Count == 0 &&
            string.IsNullOrEmpty(deployRequestFormDataDto.SerialNumber))
        {
            errors.Add(
                nameof(deployRequestFormDataDto.SelectedDeviceRows),
                [FESharedResourceLocalizer?["ChooseDevicesError"] ?? ""]);
        }

        // Billing code is required as soon as any selected app requires it.
        if (SelectedApps.Any(i => i.RequiresBillingCode) &&
            string.IsNullOrEmpty(deployRequestFormDataDto.Request.BillingCode))
        {
            errors.Add(
                nameof(deployRequestFormDataDto.Request.BillingCode),
                [FESharedResourceLocalizer?["BillingCodeErrorText"] ?? ""]);
        }

        // Justification is required as soon as any selected app requires approval.
        if (SelectedApps.Any(i => i.RequiresApproval) &&
            string.IsNullOrEmpty(deployRequestFormDataDto.Request.ApprovalJustification))
        {
            errors.Add(
                nameof(deployRequestFormDataDto.Request.ApprovalJustification),
                [FESharedResourceLocalizer?["JustificationErrorText"] ?? ""]);
        }

        // A contact email is demanded either by configuration or by an approval-requiring app, but
        // only when the signed-in user has no object ID.
        if (State?.Configuration?.RequireEmailAddressForUnauthenticatedRequests == true ||
            SelectedApps.Any(i => i.RequiresApproval))
        {
            var requestorId = string.Empty;
            if (AuthenticationStateTask is not null)
            {
                var authState = await AuthenticationStateTask
                    .ConfigureAwait(false);
                requestorId =
                    authState.User?.GetObjectId();
            }
            if (string.IsNullOrEmpty(requestorId) &&
                string.IsNullOrEmpty(ContactEmailAddress))
            {
                errors.Add(
                    nameof(ContactEmailAddress),
                    [FESharedResourceLocalizer?["ContactEmailRequiredErrorText"] ?? ""]);
            }
        }

        // Errors stop the submit even when customValidation is null and nothing can be displayed.
        if (errors.Any())
        {
            customValidation?.DisplayErrors(errors);
            return;
        }

        DorneNoLogger.LogInformationMessage(
            $"Submit called: Processing the form");

        // The same address fills both the request and the form-level field; an empty address
        // leaves both unchanged.
        if (!string.IsNullOrEmpty(ContactEmailAddress))
        {
            deployRequestFormDataDto.Request.ContactEmailAddress = ContactEmailAddress;
            deployRequestFormDataDto.EmailAddress = ContactEmailAddress;
        }

        if (TokenProvider is not null)
        {
            var accessTokenResult = await TokenProvider
                .RequestAccessToken()
                .ConfigureAwait(false);

            // With a token the requestor ID is attached and the authenticated client posts;
            // otherwise, or when there is no token provider, the anonymous client posts without a
            // requestor ID.
            if (accessTokenResult.TryGetToken(out _))
            {
                if (AuthenticationStateTask is not null)
                {
                    var authState = await AuthenticationStateTask
                        .ConfigureAwait(false);
                    deployRequestFormDataDto.Request.RequestorId =
                        authState.User.GetObjectId();
                }

                if (AuthenticatedHostClient is not null)
                {
                    var response =
                        await AuthenticatedHostClient
                            .PostAsJsonAsync(
                                "deployrequests",
                                deployRequestFormDataDto)
                            .ConfigureAwait(false);

                    if (response.IsSuccessStatusCode)
                    {
                        // Navigates to the root without a forced reload and without replacing the
                        // history entry.
                        Navigator?.NavigateTo("/", false, false);
                    }

                    DorneNoLogger.LogInformationMessage(
                        $"Submitted");
                }
            }
            else
            {
                if (AnonymousHostClient is not null)
                {
                    var response =
                        await AnonymousHostClient
                            .PostAsJsonAsync(
                                "deployrequests",
                                deployRequestFormDataDto)
                            .ConfigureAwait(false);

                    if (response.IsSuccessStatusCode)
                    {
                        Navigator?.NavigateTo("/", false, false);
                    }

                    DorneNoLogger.LogInformationMessage(
                        $"Submitted");
                }
            }
        }
        else
        {
            if (AnonymousHostClient is not null)
            {
                var response =
                    await AnonymousHostClient
                        .PostAsJsonAsync(
                            "deployrequests",
                            deployRequestFormDataDto)
                        .ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    Navigator?.NavigateTo("/", false, false);
                }

                DorneNoLogger.LogInformationMessage(
                    $"Submitted");
            }
        }
    }

    /// <summary>
    /// Returns "Value Required" for null, a length message for three or more characters (e.g.
    /// "abcd" reports length 4), and an empty string for shorter input such as "ab".
    /// </summary>
    public string GetErrorMessage(string value)
    {
        if (value is null)
        {
            return "Value Required";
        }
        else if (value.Length >= 3)
        {
            return $"Input value length must be less than 3. Actual length is {value.Length}.";
        }
        else
        {
            return "";
        }
    }

    /// <summary>
    /// Devices shown as selected on the page; HandleValidSubmit derives the submitted device row
    /// keys from this list.
    /// </summary>
    private List<DeviceItemDto> SelectedDevices { get; set; } = [];
    /// <summary>
    /// Apps shown as selected on the page; validation and the submitted app row keys both come from
    /// this list.
    /// </summary>
    private List<AppEntity> SelectedApps { get; set; } = [];
    /// <summary>
    /// Starts as a placeholder whose keys are all "none", matching the "none" row key sent to the
    /// host when no location is selected.
    /// </summary>
    private LocationEntity? SelectedLocation { get; set; }
        = new()
        {
            RowKey = "none",
            ShortCode = "none",
            DisplayName = "none"
        };
    /// <summary>
    /// Used only when non-empty; validation checks it when an email is required and no object ID is
    /// available.
    /// </summary>
    private string ContactEmailAddress { get; set; } = string.Empty;

    /// <summary>
    /// Accumulates the dialog results and is completed and posted by HandleValidSubmit.
    /// </summary>
    DeployRequestFormDataDto deployRequestFormDataDto = new();

    /// <summary>
    /// Replaced by the parsed response once locations load; its location list feeds Locations.
    /// </summary>
    protected LocationDataDto LocationData { get; set; } = new();

    protected AppDataDto AppData { get; set; } = new();

    protected DeviceDataDto DeviceData { get; set; } = new();

    /// <summary>
    /// Passed to the apps dialog as its content; location, serial, admin flag and fetched app data
    /// are written into it before each open.
    /// </summary>
    protected SelectedAppDataDto SelectedAppData { get; set; } = new();
    /// <summary>
    /// Passed to the devices dialog as its content; it also carries the loaded LocationData.
    /// </summary>
    protected SelectedDeviceDataDto SelectedDeviceData { get; set; } = new();
    /// <summary>
    /// Five Graph permission scopes; a new array is built on each access because the property is
    /// expression-bodied.
    /// </summary>
    private static string[] TokenScopes =>
        ["https://graph.microsoft.com/User.Read",
         "https://graph.microsoft.com/Group.Read.All",
         "https://graph.microsoft.com/GroupMember.Read.All",
         "https://graph.microsoft.com/DeviceManagementApps.Read.All",
         "https://graph.microsoft.com/DeviceManagementManagedDevices.Read.All"];
    /// <summary>
    /// Displays the error dictionary built in HandleValidSubmit; calls on it are skipped when it is
    /// null.
    /// </summary>
    private CustomValidation? customValidation;

    /// <summary>
    /// Indicates if the location dropdown should be shown.
    /// When RBAC is turned on and the fallback location option is
    /// turned off, the alwaysShowLocationSelection configuration choice
    /// decides; otherwise the dropdown is shown.
    /// </summary>
    private bool ShowLocationDropdown
        => State?.Configuration?.EnableRBAC == true
            ? (State.Configuration?.EnableRBACLocationFallback ?? false) == false
                ? State.Configuration?.AlwaysShowLocationSelection ?? false
                : true
            : true;

    /// <summary>
    /// Indicates if the DorneNo Bot / Webapp is installed in Teams.
    /// </summary>
    private bool IsTeamsBotEnabled
        => !string.IsNullOrEmpty(
            State?.Configuration?.DorneNoBotTeamsAppObjectId);
    /// <summary>
    /// Shown unless configuration explicitly hides it, so a missing state or configuration still
    /// shows the field.
    /// </summary>
    private bool ShowBillingCodeField
        => State?.Configuration?.HideBillingCodeField != true;
    /// <summary>
    /// Empty when no placeholder is configured.
    /// </summary>
    private string BillingCodePlaceHolder =>
        State?.Configuration?.BillingCodePlaceHolder ?? "";
}
