namespace DorneNo.FE.Shared.Dto;

/// <summary>
/// Body of the host's "apps" route.
/// </summary>
public class AppDataRequestDto
{
    public string? CurrentDeviceSerialNumber { get; set; }

    public bool IsCurrentUserAdmin { get; set; }

    public bool IncludeHidden { get; set; }

    public bool IncludeUnlicensed { get; set; }

    public string? SelectedLocationRow { get; set; }

    /// <summary>
    /// Graph app ids found for the user; only these apps are returned when set.
    /// </summary>
    public List<string> AvailableGraphAppIds { get; set; } = [];
}
