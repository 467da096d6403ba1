using DorneNo.Common.Entities;

namespace DorneNo.FE.Shared.Dto;

/// <summary>
/// The deployment form: the request with the app and device rows chosen.
/// </summary>
public class DeployRequestFormDataDto
{
    public DeployRequestEntity Request { get; set; } = new();

    public List<string> SelectedAppRows { get; set; } = [];

    public List<string> SelectedDeviceRows { get; set; } = [];

    /// <summary>
    /// Serial number of the device the form runs on, if any.
    /// </summary>
    public string? SerialNumber { get; set; }

    public string? EmailAddress { get; set; }
}
