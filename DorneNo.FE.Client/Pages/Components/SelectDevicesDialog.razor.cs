/*
 * Provides the body of a device-picking dialog. It receives a SelectedDeviceDataDto as Content and
 * narrows Content.DeviceData.Devices first by the chosen location, then by the chosen device
 * group. The result is split into an available list and a selected list, both keyed by RowKey.
 * Selecting or deselecting edits Content.SelectedDeviceRows in place, so the caller reads the
 * choice back from the same object after SaveAsync closes the dialog. The device lists are
 * expression-bodied properties and are rebuilt on every read, so they follow the current search
 * terms, group and selection without cached state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Shared.Dto;

namespace DorneNo.FE.Client.Pages.Components;

public partial class SelectDevicesDialog : ClientComponentBase, IDialogContentComponent<SelectedDeviceDataDto>
{
    private bool isLoading;

    [Parameter]
    public SelectedDeviceDataDto Content { get; set; } = null!;

    [CascadingParameter]
    public FluentDialog? Dialog { get; set; } = null!;

    /// <summary>
    /// The setter calls StateHasChanged only when the value actually changes, so assigning the same
    /// term again does not trigger a re-render.
    /// </summary>
    protected string SearchAvailableTerm
    {
        get => searchAvailableValue;
        set
        {
            if (value != searchAvailableValue)
            {
                searchAvailableValue = value;
                StateHasChanged();
            }
        }
    }

    protected string searchAvailableValue = string.Empty;

    protected string SearchSelectedTerm
    {
        get => searchSelectedValue;
        set
        {
            if (value != searchSelectedValue)
            {
                searchSelectedValue = value;
                StateHasChanged();
            }
        }
    }

    protected string searchSelectedValue = string.Empty;

    /// <summary>
    /// Available devices are those in the group-filtered set whose RowKey is not yet selected. With
    /// a non-empty term, a device matches if any of its five name fields contains the term,
    /// ignoring case; for example, term "ab" matches serial "XAB12". Null or empty fields never
    /// match. The result is sorted by DisplayName.
    /// </summary>
    protected List<DeviceItemDto> FilteredAvailableDeviceItems =>
        !string.IsNullOrEmpty(SearchAvailableTerm)
            ? DevicesForSelectedGroupTag
            .Where(i => ! Content.SelectedDeviceRows.Contains(i.RowKey))
            .Where(i =>
                    (!string.IsNullOrEmpty(i.DisplayName) && i.DisplayName.Contains(SearchAvailableTerm, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(i.ManagementName) && i.ManagementName.Contains(SearchAvailableTerm, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(i.AssignedDeviceName) && i.AssignedDeviceName.Contains(SearchAvailableTerm, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(i.SerialNumber) && i.SerialNumber.Contains(SearchAvailableTerm, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(i.AssetTag) && i.AssetTag.Contains(SearchAvailableTerm, StringComparison.OrdinalIgnoreCase))
            )
            .OrderBy(i => i.DisplayName).ToList()
            : DevicesForSelectedGroupTag
                .Where(i => ! Content.SelectedDeviceRows.Contains(i.RowKey))
                .OrderBy(i => i.DisplayName)
                .ToList();

    /// <summary>
    /// The "none" RowKey is the sentinel added in OnInitializedAsync and means no group filter. Any
    /// other group keeps only devices whose RowKey appears in an assignment for that group, and the
    /// assignment lookup is rebuilt for each device tested.
    /// </summary>
    protected List<DeviceItemDto> DevicesForSelectedGroupTag =>
        !string.IsNullOrEmpty(SelectedDeviceGroup?.RowKey) && SelectedDeviceGroup.RowKey != "none"
        ? DevicesForSelectedLocation
            .Where(i => Content.DeviceData.DeviceGroupAssignments
                .Where(assignment => assignment.GroupRowKey == SelectedDeviceGroup.RowKey)
                .Select(assignment => assignment.DeviceRowKey).Contains(i.RowKey))
                .ToList()
        : DevicesForSelectedLocation;

    /// <summary>
    /// An empty location or "none" means all locations. DistinctBy keeps the first device for each
    /// RowKey, so duplicates in the data appear only once. An empty list is returned while Content
    /// is null.
    /// </summary>
    protected List<DeviceItemDto> DevicesForSelectedLocation =>
        Content is null
        ? new List<DeviceItemDto>()
        : !string.IsNullOrEmpty(Content.SelectedLocationRow) && Content.SelectedLocationRow != "none"
            ? Content.DeviceData.Devices
                .Where(i => i.LocationRowKey == Content.SelectedLocationRow)
                .DistinctBy(i => i.RowKey).ToList()
            : Content.DeviceData.Devices.DistinctBy(i => i.RowKey).ToList();

    /// <summary>
    /// Selected devices are drawn from the location-filtered set rather than the group-filtered
    /// one, so they stay listed when the group changes. Selected rows whose device lies outside the
    /// current location are not shown.
    /// </summary>
    protected List<DeviceItemDto> FilteredSelectedDeviceItems =>
        !string.IsNullOrEmpty(SearchSelectedTerm)
            ? DevicesForSelectedLocation
            .Where(i => Content.SelectedDeviceRows.Contains(i.RowKey))
            .Where(i =>
                    (!string.IsNullOrEmpty(i.DisplayName) && i.DisplayName.Contains(SearchSelectedTerm, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(i.ManagementName) && i.ManagementName.Contains(SearchSelectedTerm, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(i.AssignedDeviceName) && i.AssignedDeviceName.Contains(SearchSelectedTerm, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(i.SerialNumber) && i.SerialNumber.Contains(SearchSelectedTerm, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(i.AssetTag) && i.AssetTag.Contains(SearchSelectedTerm, StringComparison.OrdinalIgnoreCase))
            )
            .OrderBy(i => i.DisplayName).ToList()
            : DevicesForSelectedLocation
            .Where(i => Content.SelectedDeviceRows.Contains(i.RowKey))
            .OrderBy(i => i.DisplayName).ToList();

    private List<DeviceGroupEntity> DeviceGroups { get; set; } = new List<DeviceGroupEntity>();
    private DeviceGroupEntity SelectedDeviceGroup { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        // Clearing first stops the list from gaining duplicate entries if initialization runs
        // again.
        DeviceGroups.Clear();
        // The sentinel entry with RowKey "none" goes first so that it becomes the default
        // selection, meaning the list starts unfiltered by group.
        DeviceGroups.Add(new DeviceGroupEntity { Name = FESharedResourceLocalizer?["UnfilteredText"]!, RowKey = "none" });
        DeviceGroups.AddRange(Content.DeviceData.DeviceGroups.OrderBy(i => i.Name));
        SelectedDeviceGroup = DeviceGroups.First();
        await InvokeAsync(() =>
        {
            StateHasChanged();
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets the Graph scope on the shared authentication provider, then requests managed devices
    /// with only the id field. It walks every page with PageIterator; returning true from the
    /// callback keeps the iteration going. On any exception it logs the error and returns an empty
    /// list.
    /// </summary>
    private async Task<List<string>> GetAvailableDevices()
    {
        var deviceIds = new List<string>();

        try
        {
            List<string> scopes = ["https://graph.microsoft.com/DeviceManagementManagedDevices.Read.All"];
            GraphAuthenticationProvider.Scopes = scopes;

            var deviceRequest = GraphServiceClient.DeviceManagement.ManagedDevices;
            var managedDevicesResults = await deviceRequest.GetAsync(requestConfiguration =>
            {
                // Specify the attributes  to retrieve only what is necessary, such as id
                requestConfiguration.QueryParameters.Select = ["id"];
            }).ConfigureAwait(false);

            var managedDevicesList = new List<Microsoft.Graph.Models.ManagedDevice>();

            var iterator = Microsoft.Graph.PageIterator<Microsoft.Graph.Models.ManagedDevice, Microsoft.Graph.Models.ManagedDeviceCollectionResponse>
            .CreatePageIterator(GraphServiceClient, managedDevicesResults, (managedDevice) =>
            {
                managedDevicesList.Add(managedDevice);
                return true;
            });

            await iterator.IterateAsync().ConfigureAwait(false);

            return managedDevicesList.Select(i => i.Id!).ToList();
        }
        catch (Exception ex)
        {
            DorneNoLogger!.LogErrorMessage(ex, "Error getting Graph devices for select devices dialog: " + ex.Message);
        }

        return deviceIds;
    }

    /// <summary>
    /// Add the selected device id to the list of selected
    /// devices if not it is not already in the list
    /// </summary>
    /// <param name="device"></param>
    private void SelectDevice(DeviceItemDto device)
    {
        // The check prevents the same RowKey from entering the selection twice.
        if (!Content.SelectedDeviceRows.Contains(device.RowKey)) 
        { 
            Content.SelectedDeviceRows.Add(device.RowKey); 
        }
    }
    /// <summary>
    /// Remove the selected device id from the list of selected
    /// devices
    /// </summary>
    /// <param name="device"></param>
    private void DeselectDevice(DeviceItemDto device)
    {
        if (Content.SelectedDeviceRows.Contains(device.RowKey))
        {
            Content.SelectedDeviceRows.Remove(device.RowKey);
        }
    }

    /// <summary>
    /// Closes the dialog
    /// </summary>
    /// <returns></returns>
    private async Task SaveAsync()
    {
        // The dialog closes without passing a result, because the selection already lives in
        // Content.
        await Dialog!.CloseAsync().ConfigureAwait(false);
    }
}
