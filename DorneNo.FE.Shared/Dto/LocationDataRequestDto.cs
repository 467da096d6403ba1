namespace DorneNo.FE.Shared.Dto;

/// <summary>
/// Body of the host's "locations" route.
/// </summary>
public class LocationDataRequestDto
{
    public string? CurrentDeviceSerialNumber { get; set; }

    public bool IsCurrentUserAdmin { get; set; }
}
