using DorneNo.Common.Entities;

namespace DorneNo.FE.Shared.Dto;

/// <summary>
/// Client state shared by the app's pages and components; posted to and returned by the host's
/// "configuration" route.
/// </summary>
public class StateDto
{
    public ConfigurationEntity? Configuration { get; set; }

    /// <summary>
    /// Serial number of the device the app runs on (query "sn" or browser storage).
    /// </summary>
    public string? CurrentDeviceSerial { get; set; }

    /// <summary>
    /// Secret of the device the app runs on (query "sct" or browser storage).
    /// </summary>
    public string? CurrentDeviceSecret { get; set; }

    public bool IsConfigLoaded { get; set; }

    public bool IsCurrentUserAdmin { get; set; }

    public bool IsAdminValidated { get; set; }

    /// <summary>
    /// Offset of the configured time zone, used to show stored dates.
    /// </summary>
    public TimeSpan TzOffset { get; set; }

    public bool UseDarkMode { get; set; }
}
