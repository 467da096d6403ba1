using DorneNo.Common.Entities;

namespace DorneNo.FE.Shared.Dto;

/// <summary>
/// Asset-management systems and the one that is the naming authority.
/// </summary>
public class AssetMgmtDataDto
{
    public List<AssetMgmtSystemEntity> Systems { get; set; } = [];

    public AssetMgmtSystemEntity? NamingAuthority { get; set; }
}
