namespace DorneNo.FE.Shared.Dto;

/// <summary>
/// Content of the edit-device dialog.
/// </summary>
public class EditDeviceDto
{
    public DeviceItemDto Device { get; set; } = new();

    public LocationDataDto LocationData { get; set; } = new();
}
