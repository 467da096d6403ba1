using DorneNo.Common.Entities;

namespace DorneNo.FE.Shared.Dto;

/// <summary>
/// Locations with the app tokens and the locations last used by or assigned to the user and the
/// device.
/// </summary>
public class LocationDataDto
{
    public List<LocationEntity> Locations { get; set; } = [];

    public List<AppTokenEntity> AppTokens { get; set; } = [];

    public LocationEntity? MyLastUsedLocation { get; set; }

    public LocationEntity? MyAssignedLocation { get; set; }

    public LocationEntity? DeviceLastUsedLocation { get; set; }

    public LocationEntity? DeviceAssignedLocation { get; set; }
}
