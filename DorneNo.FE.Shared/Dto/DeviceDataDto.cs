using DorneNo.Common.Entities;

namespace DorneNo.FE.Shared.Dto;

/// <summary>
/// Devices with their groups and group assignments.
/// </summary>
public class DeviceDataDto
{
    public List<DeviceItemDto> Devices { get; set; } = [];

    public List<DeviceGroupAssignmentEntity> DeviceGroupAssignments { get; set; } = [];

    public List<DeviceGroupEntity> DeviceGroups { get; set; } = [];
}
