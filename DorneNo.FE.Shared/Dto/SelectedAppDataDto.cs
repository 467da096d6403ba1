namespace DorneNo.FE.Shared.Dto;

/// <summary>
/// Content of the select-apps dialog: the apps to choose from and the rows chosen.
/// </summary>
public class SelectedAppDataDto
{
    public List<string> SelectedAppRows { get; set; } = [];

    public AppDataDto AppData { get; set; } = new();

    public string? SelectedLocationRow { get; set; }

    public string? CurrentDeviceSerial { get; set; }

    public bool IsCurrentUserAdmin { get; set; }
}
