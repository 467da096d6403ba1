namespace DorneNo.FE.Shared.Dto;

/// <summary>
/// Content of the select-devices dialog: the devices to choose from and the rows chosen.
/// </summary>
public class SelectedDeviceDataDto
{
    public List<string> SelectedDeviceRows { get; set; } = [];

    public DeviceDataDto DeviceData { get; set; } = new();

    public LocationDataDto LocationData { get; set; } = new();

    public string? SelectedLocationRow { get; set; }

    public string? CurrentDeviceSerial { get; set; }

    public bool IsCurrentUserAdmin { get; set; }
}
