namespace DorneNo.FE.Shared.Dto;

/// <summary>
/// Body of the host's "devices" route.
/// </summary>
public class DeviceDataRequestDto
{
    public string? CurrentDeviceSerialNumber { get; set; }

    public bool IsCurrentUserAdmin { get; set; }

    public bool IgnoreLastSyncValue { get; set; }

    public bool IgnoreManagedIdValue { get; set; }

    public string? SelectedLocationRow { get; set; }

    /// <summary>
    /// Graph managed device ids found for the user; only these devices are returned when set.
    /// </summary>
    public List<string> AvailableGraphDeviceIds { get; set; } = [];
}
