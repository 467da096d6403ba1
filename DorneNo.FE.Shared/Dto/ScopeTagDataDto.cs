/*
 * Wraps a list of scope tag entities, empty by default.
 */
using DorneNo.Common.Entities;

namespace DorneNo.FE.Shared.Dto;

public class ScopeTagDataDto
{
    public List<ScopeTagEntity> ScopeTags { get; set; } = [];
}
