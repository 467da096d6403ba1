using DorneNo.Common.Entities;

namespace DorneNo.FE.Shared.Dto;

/// <summary>
/// A device as the client lists and edits it: the members of DeviceEntity.
/// </summary>
public class DeviceItemDto : DeviceEntity
{
}
