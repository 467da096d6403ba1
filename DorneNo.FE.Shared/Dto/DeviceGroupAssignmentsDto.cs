using DorneNo.Common.Entities;

namespace DorneNo.FE.Shared.Dto;

/// <summary>
/// A device group with the device assignments it should have.
/// </summary>
public class DeviceGroupAssignmentsDto
{
    public DeviceGroupEntity? DeviceGroup { get; set; }

    public List<DeviceGroupAssignmentEntity> DeviceGroupAssignments { get; set; } = [];
}
