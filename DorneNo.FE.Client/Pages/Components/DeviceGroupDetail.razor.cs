/*
 * Displays a device group's details and saves edits to it. On first initialisation and on every
 * parameter update, a location-owned group gets its Details text from the supplied location data
 * by matching the owner row key. A user-owned group instead waits for authentication and requests
 * an access token. Saving sends the group as a JSON PATCH to the device groups endpoint and adopts
 * the server's returned copy. Each path ends by asking the renderer to redraw.
 */
using System.Globalization;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Shared.Dto;

namespace DorneNo.FE.Client.Pages.Components;

public partial class DeviceGroupDetail : ClientComponentBase
{
    [Parameter]
    public DeviceGroupEntity DeviceGroup { get; set; } = new DeviceGroupEntity();
    protected string Title
    {
        get
        {
            // A null group or a null or empty name both give an empty title.
            if (string.IsNullOrEmpty(DeviceGroup?.Name)) return string.Empty;
            return DeviceGroup.Name;
        }
    }
    protected string Details { get; set; } = string.Empty;

    /// <summary>
    /// Without State, the time is formatted at its own stored offset. With State, it is shifted to
    /// State.TzOffset first; for example, 12:00 UTC with a +02:00 offset shows as 14:00 in the
    /// current culture.
    /// </summary>
    private string CreatedDateString => State == null ? DeviceGroup.DateCreatedUtc.ToString(CultureInfo.CurrentCulture) : DeviceGroup.DateCreatedUtc.ToOffset(State.TzOffset).ToString(CultureInfo.CurrentCulture);
    private string OwnerNameString { get; set; } = string.Empty;

    [Parameter]
    public LocationDataDto LocationData { get; set; } = new LocationDataDto();

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync().ConfigureAwait(false);
        if (DeviceGroup != null)
        {
            if (DeviceGroup.OwnerType == DeviceGroupOwnerType.Location)
            {
                // If several locations share the row key, the first one wins. Missing data or no
                // match leaves Details empty.
                Details = LocationData?.Locations?.FirstOrDefault(i => DeviceGroup?.OwnerRowKey == i.RowKey)?.DisplayName ?? string.Empty;

            }
            else if (DeviceGroup.OwnerType == DeviceGroupOwnerType.User)
            {
                await AuthenticationStateTask.ConfigureAwait(false);

                if ((await TokenProvider.RequestAccessToken().ConfigureAwait(false)).TryGetToken(out var token))
                {
                }
            }

            await InvokeAsync(() =>
            {
                StateHasChanged();
            }).ConfigureAwait(false);
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync().ConfigureAwait(false);
        if (DeviceGroup != null)
        {
            if (DeviceGroup.OwnerType == DeviceGroupOwnerType.Location)
            {
                Details = LocationData?.Locations?.FirstOrDefault(i => DeviceGroup?.OwnerRowKey == i.RowKey)?.DisplayName ?? string.Empty;
            }
            else if (DeviceGroup.OwnerType == DeviceGroupOwnerType.User)
            {
                await AuthenticationStateTask.ConfigureAwait(false);
                if ((await TokenProvider.RequestAccessToken().ConfigureAwait(false)).TryGetToken(out var token))
                {
                }
            }
            await InvokeAsync(() =>
            {
                StateHasChanged();
            }).ConfigureAwait(false);
        }
    }

    protected async Task SaveDeviceGroupAsync()
    {
        await AuthenticationStateTask.ConfigureAwait(false);
        // Nothing is sent unless a token is obtained and the client exists. Otherwise the method
        // only re-renders, with no toast.
        if ((await TokenProvider.RequestAccessToken().ConfigureAwait(false)).TryGetToken(out var token)
            && AuthenticatedHostClient != null)
        {
            var result = await AuthenticatedHostClient.PatchAsJsonAsync<DeviceGroupEntity>("devices/devicegroups", DeviceGroup).ConfigureAwait(false);
            if (result.IsSuccessStatusCode)
            {
                var newDeviceGroup = await result.Content.ReadFromJsonAsync<DeviceGroupEntity>().ConfigureAwait(false);
                // An empty response body keeps the local copy, but the success toast still shows.
                if (newDeviceGroup != null) DeviceGroup = newDeviceGroup;
                ToastService?.ShowSuccess("Device Group changes saved!");
            }
            else
            {
                ToastService?.ShowError($"Failed to save changes! {result.ToString()}");
                DorneNoLogger?.LogWarningMessage(result.ToString());
            }
        }
        // ConfigureAwait(false) may resume off the renderer's context, so StateHasChanged is
        // marshalled back through InvokeAsync.
        await InvokeAsync(() =>
        {
            StateHasChanged();
        }).ConfigureAwait(false);

    }
}
