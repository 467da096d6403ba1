/*
 * Loads deployment requests, per-device request statuses, users and device data from the host API
 * when parameters are set, then exposes them through stacked filtered views. The status filter
 * feeds the device filter, which feeds the person filter, and the count text compares that last
 * stage with the full request list. Three OnSearchAsync overloads supply picker suggestions: two
 * match prefixes in the already-loaded users and devices, and one searches Microsoft Graph users.
 * After loading, the request with the latest start time becomes the selected request.
 */
using System.Net.Http.Json;
using Lumagate.Data.TableStorage;
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Pages.Components;
using DorneNo.FE.Shared.Dto;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.FluentUI.AspNetCore.Components;
using Graph = Microsoft.Graph;

namespace DorneNo.FE.Client.ConfigTabs;

public partial class RequestsTab
{
    #region Protected Properties

    protected DeployRequestEntity SelectedRequest { get; set; } = new();

    protected string PersonSearchTerm
    {
        get => personSearchValue;
        set
        {
            // Re-renders only when the text actually changes, so assigning the same value twice
            // causes no extra render.
            if (value != personSearchValue)
            {
                personSearchValue = value;
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// The localized "Viewing" format gets the person-filtered count as its first argument and the
    /// total as its second, e.g. 3 and 10; the total excludes requests dropped at load for having
    /// no start time.
    /// </summary>
    protected string ViewCountText =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, FESharedResourceLocalizer?["Viewing"]!, FilteredRequestItemsByPerson.Count, requestEntities.Count);

    /// <summary>
    /// When OnlyIncomplete is set, both completed status strings are excluded; otherwise the loaded
    /// list itself is returned without filtering.
    /// </summary>
    protected List<DeployRequestEntity> FilteredRequestItemsByStatus => OnlyIncomplete ?
        requestEntities.Where(i => i.Status != "DeploymentCompleted" && 
                                    i.Status != "Completed").ToList() : requestEntities;

    /// <summary>
    /// Only the first selected device counts: a request stays when a device-status row pairs that
    /// device's RowKey with the request's RowKey. Both branches sort newest start first.
    /// </summary>
    protected List<DeployRequestEntity> FilteredRequestItemsByDevice => SelectedDevices.Any() ?
        FilteredRequestItemsByStatus.Where(i => deviceStatuses
            .Where(deviceStatus => deviceStatus.DeviceRowKey == SelectedDevices.First().RowKey)
            .Select(e => e.RequestRowKey).Contains(i.RowKey)).OrderByDescending(i => i.StartDateTime.GetValueOrDefault()).ToList()
        : FilteredRequestItemsByStatus.OrderByDescending(i => i.StartDateTime.GetValueOrDefault()).ToList();

    /// <summary>
    /// Keeps requests whose RequestorId equals the Id of any selected user; with no users selected
    /// the device stage passes through, re-sorted.
    /// </summary>
    protected List<DeployRequestEntity> FilteredRequestItemsByPerson => SelectedUsers.Any() ?
        FilteredRequestItemsByDevice.Where(i => SelectedUsers.Select(item => item.Id).Contains(i.RequestorId))
            .OrderByDescending(i => i.StartDateTime.GetValueOrDefault()).ToList() : FilteredRequestItemsByDevice.OrderByDescending(i => i.StartDateTime.GetValueOrDefault()).ToList();

    #endregion

    #region Private Properties

    /// <summary>
    /// Placeholder location with "none" keys, shown until a real location is chosen.
    /// </summary>
    private LocationEntity SelectedLocation { get; set; } = new() { RowKey = "none", PartitionKey = "none", DisplayName = "Select a location..." };

    private List<DeployRequestEntity> requestEntities = new();

    private List<DeployRequestDeviceStatusEntity> deviceStatuses = new();

    private List<UserEntity> userEntities = new();

    private bool OnlyIncomplete
    {
        get;
        set;
    }

    protected LocationDataDto LocationData { get; set; } = new();

    protected AppDataDto AppData { get; set; } = new();
    #endregion

    protected DeviceDataDto DeviceData { get; set; } = new();
    protected string personSearchValue = string.Empty;
    protected string serialSearchValue = string.Empty;

    private IEnumerable<UserEntity> SelectedUsers = Array.Empty<UserEntity>();
    private IEnumerable<DeviceItemDto> SelectedDevices = Array.Empty<DeviceItemDto>();
    private IEnumerable<DeployRequestDeviceStatusEntity> DeviceStatuses = Array.Empty<DeployRequestDeviceStatusEntity>();
    private IEnumerable<Graph.Models.User> SelectedPersons = Array.Empty<Graph.Models.User>();
    #region Lifecycle Methods

    /// <summary>
    /// Nothing is fetched unless a token can be obtained and the authenticated client exists; the
    /// token value itself is not used here.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync().ConfigureAwait(false);

        // Get authentication state
        _ = await AuthenticationStateTask.ConfigureAwait(false);

        var accessTokenResult = await TokenProvider.RequestAccessToken().ConfigureAwait(false);

        if (accessTokenResult.TryGetToken(out AccessToken? accessToken))
        {
            if (AuthenticatedHostClient is not null)
            {
                var requests = await AuthenticatedHostClient.GetFromJsonAsync<List<DeployRequestEntity>>("deployrequests?all=true").ConfigureAwait(false) ?? [];

                if (requests.Count != 0)
                {
                    // Requests without a start time are discarded, so they never appear in any
                    // filtered view or in the total.
                    requestEntities = requests.Where(i => i.StartDateTime.HasValue).OrderByDescending(i => i.StartDateTime.GetValueOrDefault()).ToList();

                    if (requestEntities.Count != 0)
                    {
                        // Defaults the selection to the most recently started request.
                        await SelectRequest(requestEntities.First().RowKey).ConfigureAwait(false);
                    }
                }

                // The device filter depends on these rows to link devices to requests.
                deviceStatuses = await AuthenticatedHostClient.GetFromJsonAsync<List<DeployRequestDeviceStatusEntity>>("deployrequests/devicestatuses").ConfigureAwait(false) ?? [];

                var users = await AuthenticatedHostClient.GetFromJsonAsync<List<UserEntity>>("users?all=true").ConfigureAwait(false) ?? [];

                // An empty user response keeps the previously loaded list rather than clearing it.
                if (users.Count != 0)
                {
                    userEntities = users.OrderBy(i => i.DisplayName).ToList();
                }

                // Device data comes from a POST carrying the current device serial and the admin
                // flag; admin defaults to false when State is null.
                var deviceJsonResponse = await AuthenticatedHostClient.PostAsJsonAsync("devices", new DeviceDataRequestDto
                {
                    CurrentDeviceSerialNumber = State?.CurrentDeviceSerial,
                    IsCurrentUserAdmin = State?.IsCurrentUserAdmin ?? false
                }).ConfigureAwait(false);
                if (deviceJsonResponse.IsSuccessStatusCode)
                {
                    var deviceData = await deviceJsonResponse.Content.ReadFromJsonAsync<DeviceDataDto>().ConfigureAwait(false);
                    if (deviceData is not null)
                    {
                        DeviceData = deviceData;
                    }
                }
                else
                {
                    // On failure the response is logged and the previous DeviceData is kept.
                    DorneNoLogger.LogWarningMessage(deviceJsonResponse.ToString());
                }

                // Marshals the render onto the component's dispatcher, since ConfigureAwait(false)
                // may resume on another context.
                await InvokeAsync(StateHasChanged).ConfigureAwait(false);
            }
        }
    }

    #endregion
    private async Task SelectRequest(string selected)
    {
        // An unknown RowKey leaves the current selection unchanged.
        var request = requestEntities.FirstOrDefault(i => i.RowKey == selected);

        if (request is not null)
        {
            SelectedRequest = request;
            await InvokeAsync(async () => StateHasChanged()).ConfigureAwait(false);
        }
    }

    private async Task OnSearchAsync(OptionsSearchEventArgs<UserEntity> e)
    {
        // Empty text leaves e.Items as the picker supplied it.
        if (!string.IsNullOrEmpty(e.Text))
        {
            // Case-insensitive prefix match on display name or UPN; "jo" matches "John Smith" or
            // "jo@…".
            var filteredList = userEntities.Where(i => 
                (!string.IsNullOrEmpty(i.DisplayName) && i.DisplayName.StartsWith(e.Text, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(i.Upn) && i.Upn.StartsWith(e.Text, StringComparison.OrdinalIgnoreCase)));

            e.Items = filteredList.OrderBy(i => i.DisplayName);
        }
    }

    private async Task OnSearchAsync(OptionsSearchEventArgs<DeviceItemDto> e)
    {
        if (!string.IsNullOrEmpty(e.Text))
        {
            // Matches a prefix of the display name, serial number or asset tag, skipping empty
            // fields.
            var filteredList = DeviceData.Devices.Where(i =>
                (!string.IsNullOrEmpty(i.DisplayName) && i.DisplayName.StartsWith(e.Text, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(i.SerialNumber) && i.SerialNumber.StartsWith(e.Text, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(i.AssetTag) && i.AssetTag.StartsWith(e.Text, StringComparison.OrdinalIgnoreCase)));

            e.Items = filteredList.OrderBy(i => i.SerialNumber);
        }
    }
    private async Task OnSearchAsync(OptionsSearchEventArgs<Graph.Models.User> e)
    {
        await AuthenticationStateTask.ConfigureAwait(false);

        var tokenResult = await TokenProvider.RequestAccessToken().ConfigureAwait(false);

        if (tokenResult.TryGetToken(out var token))
        {
            // Scopes are set before every Graph call so the user search requests them.
            GraphAuthenticationProvider.Scopes = ["https://graph.microsoft.com/User.Read", "https://graph.microsoft.com/Group.Read.All"];

            try
            {
                if (!String.IsNullOrEmpty(e.Text))
                {
                    var result = await GraphServiceClient.Users.GetAsync(requestConfiguration =>
                    {
                        // Graph $search ORs a displayName and a mail term; Graph requires the
                        // eventual ConsistencyLevel header for $search.
                        requestConfiguration.QueryParameters.Search = $"\"displayName:{e.Text}\" OR \"mail:{e.Text}\"";
                        requestConfiguration.Headers.Add("ConsistencyLevel", "eventual");
                    }).ConfigureAwait(false);

                    // Groups by Id and keeps the first of each so a user appears once, then sorts
                    // by display name.
                    e.Items = result!.Value!.GroupBy(i => i.Id).Select(i => i.First()).OrderBy(i => i.DisplayName);
                }
            }

            catch(Graph.ServiceException exc)
            {
                // A Graph service error is logged and the picker keeps its previous items.
                DorneNoLogger.LogErrorMessage(exc, exc.Message);
            }
        }
    }

}
