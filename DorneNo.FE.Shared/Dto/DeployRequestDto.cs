using DorneNo.Common.Entities;

namespace DorneNo.FE.Shared.Dto;

/// <summary>
/// A deployment request with its app and device statuses, the apps and devices it names, its
/// requestor and the approvers.
/// </summary>
public class DeployRequestDto
{
    public DeployRequestEntity? RequestItem { get; set; }

    public List<DeployRequestAppStatusEntity> AppStatuses { get; set; } = [];

    public List<DeployRequestDeviceStatusEntity> DeviceStatuses { get; set; } = [];

    public List<AppEntity> RequestedApps { get; set; } = [];

    public List<DeviceEntity> RequestedDevices { get; set; } = [];

    public List<UserEntity> ApproverDetails { get; set; } = [];

    public UserEntity? Requestor { get; set; }
}
