using Microsoft.Graph.Models;

namespace DorneNo.Common;

/// <summary>
/// Define Process Devices In Excel File Request Body
/// </summary>
public class ProcessDevicesInExcelFileRequestBody
{
    /// <summary>
    /// Managed Devices
    /// </summary>
    public IEnumerable<ManagedDevice> ManagedDevices { get; private set; } = new List<ManagedDevice>();

    /// <inheritdoc />
    public ProcessDevicesInExcelFileRequestBody()
    {
    }

    /// <inheritdoc />
    public ProcessDevicesInExcelFileRequestBody(string siteId, string fileName, string? driveItemId)
    {
        // The site id and file name are required here, while the drive item id may be null.
        SharePointSiteId = siteId;
        ExcelFileName = fileName;
        ExcelFileDriveItemId = driveItemId;
    }

    #region Public Properties
    /// <summary>
    /// Represents a task that processes devices in excel file is initiated for. This task is initiated for completing a documenation upload activity as defined.
    /// </summary>
    public string? SharePointSiteId { get; set; }

    /// <summary>
    /// Excel file name representing managed devices.
    /// </summary>
    public string? ExcelFileName { get; set; }

    /// <summary>
    /// Excel File Unique Identifier in SharePoint Excel Library
    /// </summary>
    public string? ExcelFileDriveItemId { get; set; }
    #endregion

    #region Public methods
    /// <summary>
    /// Adds Manage Devices
    /// </summary>
    /// <param name="managedDevices"></param>
    public void SetManagedDevices(IEnumerable<ManagedDevice> managedDevices)
    {
        // Copies the input into a list, so later changes to the source sequence do not affect this
        // request. A null argument throws.
        this.ManagedDevices = managedDevices.ToList();
    }
    #endregion
}
