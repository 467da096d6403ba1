using System.Globalization;
using DorneNo.Common.Entities;

namespace DorneNo.Common;

/// <summary>
/// Defines the Location Device Dynamic Membership Rules
/// </summary>
public class LocationDeviceFilterMapping
{
    /// <summary>
    /// Constructor to initialize the location device filter membership
    /// </summary>
    /// <param name="location"></param>
    /// <param name="groupNamePrefix"></param>
    /// <param name="regEx"></param>
    public LocationDeviceFilterMapping(LocationEntity? location, string groupNamePrefix = "Z-DG", string? regEx = null)
    {
        // A null location throws here; an empty or missing ShortCode does not throw, but leaves
        // every name, rule and group id null.
        ArgumentNullException.ThrowIfNull(location, nameof(location));

        // Any number of leading or trailing dashes collapse to exactly one trailing dash, e.g.
        // "z-dg--" becomes "Z-DG-". An empty prefix stays empty, so names then start with the
        // short code.
        if (!string.IsNullOrEmpty(groupNamePrefix))
        {
            // always ensure we have '-' on the end of the prefix
            groupNamePrefix = groupNamePrefix.Trim('-').ToUpper(CultureInfo.CurrentCulture) + "-";
        }

        if (!string.IsNullOrEmpty(location.ShortCode))
        {
            // Upper-casing uses the current culture, so the same short code can yield different
            // names and rules on hosts with different cultures.
            ShortCode = location.ShortCode.Trim().ToUpper(CultureInfo.CurrentCulture);

            // get the rule that matches our name
            var shortCodeMatchExpression = $"(device.displayName -startsWith \"{ShortCode}\")";

            // override using a supplied Regex
            if (!string.IsNullOrEmpty(regEx))
            {
                // The supplied pattern is placed inside the quotes unescaped, so a double quote in
                // it would end the rule string early.
                shortCodeMatchExpression = $"(device.displayName -match \"{regEx}\")";
            }

            // "ALL" is a reserved short code that builds tenant-wide groups with no name filter.
            if (!ShortCode.Equals("ALL", StringComparison.OrdinalIgnoreCase))
            {
                this.IosGroupName = groupNamePrefix + ShortCode.ToUpper(CultureInfo.CurrentCulture) + "-All iOS Devices";
                this.IosGroupRule = shortCodeMatchExpression + " -and ((device.deviceOSType -eq \"iOS\") -or (device.deviceOSType -eq \"iPad\") -or (device.deviceOSType -eq \"iPod\") -or (device.deviceOSType -eq \"iPhone\"))";

                this.MacGroupName = groupNamePrefix + ShortCode.ToUpper(CultureInfo.CurrentCulture) + "-All Mac Devices";
                this.MacGroupRule = shortCodeMatchExpression + " -and ((device.deviceOSType -eq \"macOS\") -or (device.deviceOSType -eq \"OS X\") -or (device.deviceOSType -eq \"MacMDM\"))";

                this.W10GroupName = groupNamePrefix + ShortCode.ToUpper(CultureInfo.CurrentCulture) + "-All W10 Corporate Devices";
                this.W10GroupRule = shortCodeMatchExpression + " -and ((device.deviceOSType -eq \"Windows\") -and (device.deviceOSVersion -contains \"10.0\") -and (device.deviceOwnership -eq \"Company\"))";

                this.AutoPilotGroupName = groupNamePrefix + ShortCode.ToUpper(CultureInfo.CurrentCulture) + "-All AutoPilot Devices";
                // The AutoPilot rule matches on the order id tag rather than the display name, so
                // any supplied pattern has no effect on it.
                this.AutoPilotGroupRule = "(device.devicePhysicalIds -any _ -eq \"[OrderId]:" + ShortCode.ToUpper(CultureInfo.CurrentCulture) + "\")";

                this.AndroidEntGroupName = groupNamePrefix + ShortCode.ToUpper(CultureInfo.CurrentCulture) + "-All Android Enterprise Devices";
                // Android Enterprise uses -equals where the other rules use -eq; the rule text is
                // passed on exactly as written.
                this.AndroidEntGroupRule = shortCodeMatchExpression + " -and (device.deviceOSType -equals \"AndroidEnterprise\")";
            }
            else
            {
                this.IosGroupName = groupNamePrefix + "All iOS Devices";
                this.IosGroupRule = "((device.deviceOSType -eq \"iOS\") -or (device.deviceOSType -eq \"iPad\") -or (device.deviceOSType -eq \"iPod\") -or (device.deviceOSType -eq \"iPhone\"))";

                this.MacGroupName = groupNamePrefix + "All Mac Devices";
                this.MacGroupRule = "((device.deviceOSType -eq \"macOS\") -or (device.deviceOSType -eq \"OS X\") -or (device.deviceOSType -eq \"MacMDM\"))";

                this.W10GroupName = groupNamePrefix + "All W10 Corporate Devices";
                this.W10GroupRule = "((device.deviceOSType -eq \"Windows\") -and (device.deviceOSVersion -contains \"10.0\") -and (device.deviceOwnership -eq \"Company\"))";

                this.AutoPilotGroupName = groupNamePrefix + "All AutoPilot Devices";
                // For "ALL", any device with a ZTDId physical id joins, whatever its order id.
                this.AutoPilotGroupRule = "(device.devicePhysicalIDs -any _ -contains \"[ZTDId]\")";

                this.AndroidEntGroupName = groupNamePrefix + "All Android Enterprise Devices";
                this.AndroidEntGroupRule = "(device.deviceOSType -equals \"AndroidEnterprise\")";
            }

            // The group ids are copied from the location as they are, so they can be null while
            // the names and rules are set.
            this.IosGroupId = location.IosDeviceGroupId;
            this.W10GroupId = location.W10DeviceGroupId;
            this.MacGroupId = location.MacDeviceGroupId;
            this.AndroidEntGroupId = location.AndroidEntDeviceGroupId;
            this.AutoPilotGroupId = location.AutoPilotDeviceGroupId;
        }
    }

    #region Public Properties
    /// <summary>
    /// The short code of the location, for example "BOR"
    /// </summary>
    public string? ShortCode { get; set; }

    /// <summary>
    /// Name for the Ios device group for the location device filter membership
    /// </summary>
    public string? IosGroupName { get; set; }

    /// <summary>
    /// Dynamic Rule for the Ios device group for the location device filter membership
    /// </summary>
    public string? IosGroupRule { get; set; }

    /// <summary>
    /// Azure AD group id for the location's iOS device group
    /// </summary>
    public string? IosGroupId { get; set; }

    /// <summary>
    /// Name for the Windows 10 Corporate group for the location device filter membership
    /// </summary>
    public string? W10GroupName { get; set; }

    /// <summary>
    /// Dynamic Rule for the Windows 10 Corporate group for the location device filter membership
    /// </summary>
    public string? W10GroupRule { get; set; }

    /// <summary>
    /// Azure AD group id for the location's Windows 10 device group
    /// </summary>
    public string? W10GroupId { get; set; }

    /// <summary>
    /// Name for the AutoPilot group for the location device filter membership
    /// </summary>
    public string? AutoPilotGroupName { get; set; }

    /// <summary>
    /// Dynamic Rule for the AutoPilot group for the location device filter membership
    /// </summary>
    public string? AutoPilotGroupRule { get; set; }

    /// <summary>
    /// Azure AD group id for the location's autopilot device group
    /// </summary>
    public string? AutoPilotGroupId { get; set; }

    /// <summary>
    /// Name for the Mac OS group for the location device filter membership
    /// </summary>
    public string? MacGroupName { get; set; }

    /// <summary>
    /// Dynamic Rule for the Mac OS group for the location device filter membership
    /// </summary>
    public string? MacGroupRule { get; set; }

    /// <summary>
    /// Azure AD group id for the location's Macos Devices device group
    /// </summary>
    public string? MacGroupId { get; set; }

    /// <summary>
    /// Name for the Android Enterprise group for the location device filter membership
    /// </summary>
    public string? AndroidEntGroupName { get; set; }

    /// <summary>
    /// Dynamic Rule for the Android Enterprise group for the location device filter membership
    /// </summary>
    public string? AndroidEntGroupRule { get; set; }

    /// <summary>
    /// Azure AD group id for the location's Android Enterprise device group
    /// </summary>
    public string? AndroidEntGroupId { get; set; }
    #endregion
}
