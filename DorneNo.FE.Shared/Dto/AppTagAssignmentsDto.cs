using DorneNo.Common.Entities;

namespace DorneNo.FE.Shared.Dto;

/// <summary>
/// An app tag with the app assignments it should have.
/// </summary>
public class AppTagAssignmentsDto
{
    public AppTagEntity? AppTag { get; set; }

    public List<AppTagAssignmentEntity> AppTagAssignments { get; set; } = [];
}
