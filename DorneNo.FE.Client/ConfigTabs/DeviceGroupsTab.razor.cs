/*
 * Backs a Blazor configuration tab for managing device groups per location. On initialization it
 * fetches device data and location data from the host, using the authenticated client when an
 * access token is available and the anonymous client otherwise, and fills the location list. The
 * visible group list is rebuilt from DeviceData on every read, filtered by the selected location
 * and the search text. Choosing a group rebuilds SelectedItems from the assignment records, and
 * saving posts that group with one assignment per selected device. Each handler ends by asking for
 * a re-render, because the displayed values are computed from the fields the handlers change.
 */
using Microsoft.FluentUI.AspNetCore.Components;
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Shared.Dto;
using System.Net.Http.Json;

namespace DorneNo.FE.Client.ConfigTabs;

public partial class DeviceGroupsTab : ClientComponentBase
{
    /// <summary>
    /// The setter re-renders only when the text actually changes, so repeating the same input
    /// causes no extra render. FilteredDeviceGroupItems reads this value on each access.
    /// </summary>
    protected string SearchTerm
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
    /// The localized "Viewing" format gets the filtered group count as its first argument and the
    /// total group count across all locations as its second. For example, 3 visible groups out of
    /// 10 pass 3 and 10.
    /// </summary>
    protected string ViewCountText { get => string.Format(System.Globalization.CultureInfo.CurrentCulture, FESharedResourceLocalizer?["Viewing"], FilteredDeviceGroupItems.Count, DeviceData.DeviceGroups.Count); }
    /// <summary>
    /// Starts as a placeholder group with RowKey "none" and an empty name, so bindings have a
    /// non-null group before the user chooses one.
    /// </summary>
    protected DeviceGroupEntity SelectedDeviceGroup { get; set; } = new DeviceGroupEntity { RowKey = "none", Name = string.Empty };
    protected string searchValue = string.Empty;
    private LocationEntity SelectedLocation { get; set; } = new LocationEntity { RowKey = "none", PartitionKey = "none", DisplayName = "Select a location..." };
    protected LocationDataDto LocationData { get; set; } = new LocationDataDto();
    protected DeviceDataDto DeviceData { get; set; } = new DeviceDataDto();
    /// <summary>
    /// Computed fresh on every access as a new list, so adding to the result never changes
    /// DeviceData. Only groups whose OwnerRowKey equals the selected location's RowKey are kept,
    /// and they are ordered by Name.
    /// </summary>
    protected List<DeviceGroupEntity> FilteredDeviceGroupItems
    {
        get
        {
            // With search text, groups with an empty Name are dropped and the rest must contain
            // the text, ignoring case. Without search text, unnamed groups stay in the list.
            if (!string.IsNullOrEmpty(SearchTerm))
            {
                return DeviceData.DeviceGroups
                    .Where(i => i.OwnerRowKey == SelectedLocation.RowKey)
                    .Where(i => !string.IsNullOrEmpty(i.Name) && i.Name.Contains(SearchTerm, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(i => i.Name)
                    .ToList();
            }
            else
            {
                return DeviceData.DeviceGroups
                    .Where(i => i.OwnerRowKey == SelectedLocation.RowKey)
                    .OrderBy(i => i.Name).ToList();
            }
        }
    }

    /// <summary>
    /// Loads devices first and then locations, choosing the client from whether a token can be
    /// obtained. A failed or empty response leaves the previous DeviceData or LocationData in place
    /// and is logged.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync().ConfigureAwait(false);
        await AuthenticationStateTask.ConfigureAwait(false);

        var tokenResult = await TokenProvider.RequestAccessToken().ConfigureAwait(false);
        // Locations is cleared and seeded with DefaultLocation first, so the default is always the
        // first entry and running this again does not duplicate entries.
        Locations.Clear();
        Locations.Add(DefaultLocation);
        if (SelectedLocation is null)
        {
            SelectedLocation = DefaultLocation;
        }

        // Without a token, both requests go through the anonymous client. The else branch sends
        // the same requests through the authenticated client. Each request carries the current
        // device serial and an admin flag that falls back to false when State is null.
        if (!tokenResult.TryGetToken(out var token))
        {
            if (AnonymousHostClient is not null)
            {
                var devicesResponse = await AnonymousHostClient.PostAsJsonAsync("devices", new DeviceDataRequestDto { CurrentDeviceSerialNumber = State?.CurrentDeviceSerial, IsCurrentUserAdmin = State?.IsCurrentUserAdmin ?? false }).ConfigureAwait(false);
                if (devicesResponse.IsSuccessStatusCode)
                {
                    var content = await devicesResponse.Content.ReadFromJsonAsync<DeviceDataDto>().ConfigureAwait(false);
                    if (content is not null)
                    {

                        DeviceData = content;
                    }
                }
                else
                {
                    DorneNoLogger.LogWarningMessage(devicesResponse.ToString());
                }

                var locationsResponse = await AnonymousHostClient.PostAsJsonAsync("locations", new LocationDataRequestDto { CurrentDeviceSerialNumber = State?.CurrentDeviceSerial, IsCurrentUserAdmin = State?.IsCurrentUserAdmin ?? false }).ConfigureAwait(false);
                if (locationsResponse.IsSuccessStatusCode)
                {
                    var content = await locationsResponse.Content.ReadFromJsonAsync<LocationDataDto>().ConfigureAwait(false);

                    if (content is not null)
                    {
                        LocationData = content;
                        // Only locations with a DisplayName are appended after the default, sorted
                        // by DisplayName.
                        Locations.AddRange(LocationData.Locations.Where(i => !string.IsNullOrEmpty(i.DisplayName)).OrderBy(i => i.DisplayName));
                        // The selection becomes the first named location in server order, not in
                        // sorted order. For example, if the server returns B and then A, the list
                        // reads Default, A, B, but B is selected.
                        if (LocationData.Locations.FirstOrDefault(i => !string.IsNullOrEmpty(i.DisplayName)) is not null)
                        {
                            SelectedLocation = LocationData.Locations.First(i => !string.IsNullOrEmpty(i.DisplayName));
                        }
                    }
                }
                else
                {
                    // In this anonymous branch a failed locations call is logged at information
                    // level. The authenticated branch logs the same failure as a warning.
                    DorneNoLogger.LogInformationMessage(locationsResponse.ToString());
                }
            }
        }
        else
        {
            if (AuthenticatedHostClient is not null)
            {
                var response = await AuthenticatedHostClient.PostAsJsonAsync("devices", new DeviceDataRequestDto { CurrentDeviceSerialNumber = State?.CurrentDeviceSerial, IsCurrentUserAdmin = State?.IsCurrentUserAdmin ?? false }).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadFromJsonAsync<DeviceDataDto>().ConfigureAwait(false);
                    if (content is not null)
                    {

                        DeviceData = content;
                    }
                }
                else
                {
                    DorneNoLogger.LogWarningMessage(response.ToString());
                }

                var locResponse = await AuthenticatedHostClient.PostAsJsonAsync("locations", new LocationDataRequestDto { CurrentDeviceSerialNumber = State?.CurrentDeviceSerial, IsCurrentUserAdmin = State?.IsCurrentUserAdmin ?? false }).ConfigureAwait(false);
                if (locResponse.IsSuccessStatusCode)
                {
                    var content = await locResponse.Content.ReadFromJsonAsync<LocationDataDto>().ConfigureAwait(false);

                    if (content is not null)
                    {
                        LocationData = content;
                        Locations.AddRange(LocationData.Locations.Where(i => !string.IsNullOrEmpty(i.DisplayName)).OrderBy(i => i.DisplayName));
                        if (LocationData.Locations.FirstOrDefault(i => !string.IsNullOrEmpty(i.DisplayName)) is not null)
                        {
                            SelectedLocation = LocationData.Locations.First(i => !string.IsNullOrEmpty(i.DisplayName));
                        }
                    }
                }
                else
                {
                    DorneNoLogger.LogWarningMessage(locResponse.ToString());
                }
            }
        }
        // The re-render goes through InvokeAsync because, after ConfigureAwait(false), execution
        // may resume outside the renderer's context.
        await InvokeAsync(() => StateHasChanged()).ConfigureAwait(false);
    }

    private async Task AddNewGroup()
    {
        // The new group gets the name "NAME", is owned by the selected location and has group type
        // Cart. Its device selection is cleared. It exists only locally until
        // SaveDeviceGroupAssignmentsAsync posts it.
        SelectedDeviceGroup = new DeviceGroupEntity("NAME", SelectedLocation.RowKey, "Location") { GroupType = DeviceGroupType.Cart };
        SelectedItems = [];
        // Listed with the location's groups, so the list keeps it selected and the detail shows it.
        DeviceData.DeviceGroups.Add(SelectedDeviceGroup);
        await InvokeAsync(() => StateHasChanged()).ConfigureAwait(false);
    }

    private async Task SelectedLocationOptionChanged(LocationEntity locationEntity)
    {
        // Changing the location changes which groups FilteredDeviceGroupItems yields.
        // SelectedDeviceGroup is left unchanged.
        SelectedLocation = locationEntity;
        await InvokeAsync(() => StateHasChanged()).ConfigureAwait(false);
    }

    private async Task SelectedDeviceGroupOptionChanged(DeviceGroupEntity deviceGroupEntity)
    {
        SelectedDeviceGroup = deviceGroupEntity;
        // Assignments are matched on GroupRowKey, and then each assignment's DeviceRowKey is
        // matched against device RowKeys. An assignment whose device is absent adds nothing.
        var deviceGroupAssignments = DeviceData.DeviceGroupAssignments.Where(i => i.GroupRowKey == deviceGroupEntity.RowKey).ToList();
        List<DeviceItemDto> groupDevices = [];
        foreach (var deviceGroupAssignment in deviceGroupAssignments)
        {
            groupDevices.AddRange(DeviceData.Devices.Where(i => i.RowKey == deviceGroupAssignment.DeviceRowKey));
        }

        SelectedItems = groupDevices;
        await InvokeAsync(() => StateHasChanged()).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks for the authentication state and the token provider, then requires a token before
    /// posting the selected group together with assignments built from SelectedItems. The outcome
    /// is reported through a toast.
    /// </summary>
    protected async Task SaveDeviceGroupAssignmentsAsync()
    {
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
        await AuthenticationStateTask.ConfigureAwait(false);
        var tokenResult = await TokenProvider.RequestAccessToken().ConfigureAwait(false);
        // The token only gates the save. When no token is obtained, nothing is sent, no toast
        // appears, and only the re-render runs.
        if (tokenResult.TryGetToken(out _))
        {
            var deviceGroupAssignmentsDto = new DeviceGroupAssignmentsDto
            {
                DeviceGroup = SelectedDeviceGroup
            };
            List<DeviceGroupAssignmentEntity> deviceGroupAssignments = [];
            // One assignment is built per selected device, so the request carries the whole
            // current selection for the group. An empty selection sends an empty list.
            foreach (var selectedItem in SelectedItems)
            {
                deviceGroupAssignments.Add(new DeviceGroupAssignmentEntity(selectedItem.RowKey, SelectedDeviceGroup.RowKey));
            }

            deviceGroupAssignmentsDto.DeviceGroupAssignments = deviceGroupAssignments;
            if (AuthenticatedHostClient is not null)
            {
                var response = await AuthenticatedHostClient.PostAsJsonAsync("devices/deviceGroupAssignments", deviceGroupAssignmentsDto).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    ToastService?.ShowSuccess("Device group assignment changes saved!");
                }
                else
                {
                    // The error toast includes the response's text so the status is visible to the
                    // user.
                    ToastService?.ShowError($"Failed to save changes! {response}");
                    DorneNoLogger.LogWarningMessage(response.ToString());
                }
            }
            else
            {
                ToastService?.ShowError("Failed to save changes!");
                DorneNoLogger.LogWarningMessage("Failed to save changes!");
            }
        }
        await InvokeAsync(() => StateHasChanged()).ConfigureAwait(false);
    }

    /// <summary>
    /// Holds the devices selected for the current group. It is set when a group is chosen, emptied
    /// by AddNewGroup and read when saving.
    /// </summary>
    private IEnumerable<DeviceItemDto> SelectedItems = [];

    private async Task OnSearchAsync(OptionsSearchEventArgs<DeviceItemDto> e)
    {
        // Matches any device whose non-empty DisplayName or SerialNumber contains the typed text,
        // ignoring case, and orders the matches by DisplayName. The search covers all devices, not
        // only those of the selected location.
        e.Items = DeviceData.Devices.Where(i => (!string.IsNullOrEmpty(i.DisplayName) && i.DisplayName.Contains(e.Text, StringComparison.OrdinalIgnoreCase)) || (!string.IsNullOrEmpty(i.SerialNumber) && i.SerialNumber.Contains(e.Text, StringComparison.OrdinalIgnoreCase))).OrderBy(i => i.DisplayName);
    }
}
