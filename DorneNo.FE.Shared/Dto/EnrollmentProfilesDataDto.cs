/*
 * Wraps a list of enrollment profile entities, empty by default.
 */
using DorneNo.Common.Entities;

namespace DorneNo.FE.Shared.Dto;

public class EnrollmentProfilesDataDto
{
    public List<EnrollmentProfileEntity> EnrollmentProfiles { get; set; } = [];
}
