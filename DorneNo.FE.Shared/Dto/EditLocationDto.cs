using DorneNo.Common.Entities;

namespace DorneNo.FE.Shared.Dto;

/// <summary>
/// Content of the edit-location dialog.
/// </summary>
public class EditLocationDto
{
    public LocationEntity Location { get; set; } = new();

    public LocationDataDto LocationData { get; set; } = new();
}
