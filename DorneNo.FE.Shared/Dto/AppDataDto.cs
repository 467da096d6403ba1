using DorneNo.Common.Entities;

namespace DorneNo.FE.Shared.Dto;

/// <summary>
/// Apps with their tokens, tags and tag assignments.
/// </summary>
public class AppDataDto
{
    public List<AppEntity> Apps { get; set; } = [];

    public List<AppTokenEntity> AppTokens { get; set; } = [];

    public List<AppTagEntity> AppTags { get; set; } = [];

    public List<AppTagAssignmentEntity> AppTagAssignments { get; set; } = [];
}
