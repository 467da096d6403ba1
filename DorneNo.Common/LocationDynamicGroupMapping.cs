using System.Globalization;
using DorneNo.Common.Entities;

namespace DorneNo.Common;

/// <summary>
/// Defines the Location Device Dynamic Membership Rules
/// </summary>
public class LocationDynamicGroupMapping
{
    /// <summary>
    /// Constructor to initialize the location device filter membership
    /// </summary>
    /// <param name="location"></param>
    /// <param name="configuration"></param>
    public LocationDynamicGroupMapping(LocationEntity location, ConfigurationEntity configuration)
    {
        // Both arguments are required. An empty or missing ShortCode still leaves every generated
        // property null.
        ArgumentNullException.ThrowIfNull(location, nameof(location));
        ArgumentNullException.ThrowIfNull(configuration, nameof(configuration));

        // The prefix comes only from configuration; there is no default, so a null or empty prefix
        // gives names that start with the short code.
        var groupNamePrefix = configuration.DeviceGroupNamePrefix;

        if (!string.IsNullOrEmpty(groupNamePrefix))
        {
            // always ensure we have '-' on the end of the prefix
            groupNamePrefix = groupNamePrefix.Trim('-').ToUpper(CultureInfo.CurrentCulture) + "-";
        }

        if (!string.IsNullOrEmpty(location.ShortCode))
        {
            ShortCode = location.ShortCode.Trim().ToUpper(CultureInfo.CurrentCulture);

            var siteNamePattern = string.Empty;
            // The numeric site pattern is used only when the site URL contains "ldcsb", in any
            // case.
            if (!string.IsNullOrEmpty(configuration.BESiteUrl) && configuration.BESiteUrl.Contains("ldcsb", StringComparison.OrdinalIgnoreCase))
            {
                // match only devices named with a numeric site prefix followed by the short code
                siteNamePattern = @"^([0-9]|[0-9][0-9]|[0-9][0-9][0-9])\-" +  ShortCode + @"(\-([A-Za-z0-9]*))*$";
            }

            // If AadExtensionAttributeNameForDeviceLocationShortCode is populated, use that to determine which devices matches which location prefix
            // otherwise use the device name prefix (e.g. "CHN-...")
            var prefixMatchExpression = $"(device.displayName -startsWith \"{ShortCode}\")";
            // The extension attribute takes precedence over the numeric site pattern, which in
            // turn takes precedence over the plain name prefix.
            if (configuration.EnableAadExtensionAttributeUsedForLocationDeviceGroups && !string.IsNullOrEmpty(configuration.AadExtensionAttributeNameForDeviceLocationShortCode))
            {
                // The attribute name is inserted into the rule as a property path, so it must be a
                // valid device attribute name.
                prefixMatchExpression = $"(device.{configuration.AadExtensionAttributeNameForDeviceLocationShortCode} -eq \"{ShortCode}\")";
            }
            else if (!string.IsNullOrEmpty(siteNamePattern))
            {
                prefixMatchExpression = $"(device.displayName -match \"{siteNamePattern}\")";
            }

            // "ALL" drops the location filter, so every matching device in the tenant joins the
            // group.
            if (!ShortCode.Equals("ALL", StringComparison.OrdinalIgnoreCase))
            {
                this.IosGroupName = groupNamePrefix + ShortCode.ToUpper(CultureInfo.CurrentCulture) + "-All iOS Devices";
                this.IosGroupRule = prefixMatchExpression + " -and ((device.deviceOSType -eq \"iOS\") -or (device.deviceOSType -eq \"iPad\") -or (device.deviceOSType -eq \"iPod\") -or (device.deviceOSType -eq \"iPhone\"))";

                this.MacGroupName = groupNamePrefix + ShortCode.ToUpper(CultureInfo.CurrentCulture) + "-All Mac Devices";
                this.MacGroupRule = prefixMatchExpression + " -and ((device.deviceOSType -eq \"macOS\") -or (device.deviceOSType -eq \"OS X\") -or (device.deviceOSType -eq \"MacMDM\"))";

                this.W10GroupName = groupNamePrefix + ShortCode.ToUpper(CultureInfo.CurrentCulture) + "-All W10 Corporate Devices";
                this.W10GroupRule = prefixMatchExpression + " -and ((device.deviceOSType -eq \"Windows\") -and (device.deviceOSVersion -contains \"10.0\") -and (device.deviceOwnership -eq \"Company\"))";

                this.AutoPilotGroupName = groupNamePrefix + ShortCode.ToUpper(CultureInfo.CurrentCulture) + "-All AutoPilot Devices";
                // The AutoPilot rule always uses the order id tag, whichever location match
                // expression was chosen above.
                this.AutoPilotGroupRule = "(device.devicePhysicalIds -any _ -eq \"[OrderId]:" + ShortCode.ToUpper(CultureInfo.CurrentCulture) + "\")";

                this.AndroidEntGroupName = groupNamePrefix + ShortCode.ToUpper(CultureInfo.CurrentCulture) + "-All Android Enterprise Devices";
                this.AndroidEntGroupRule = prefixMatchExpression + " -and (device.deviceOSType -equals \"AndroidEnterprise\")";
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
                this.AutoPilotGroupRule = "(device.devicePhysicalIDs -any _ -contains \"[ZTDId]\")";

                this.AndroidEntGroupName = groupNamePrefix + "All Android Enterprise Devices";
                this.AndroidEntGroupRule = "(device.deviceOSType -equals \"AndroidEnterprise\")";
            }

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

    /// <summary>
    /// Object id (or key) of the group whose membership rule is being updated
    /// </summary>
    public string? ObjectIdOrKey { get; set; }

    /// <summary>
    /// Membership rule of that group before and after the update
    /// </summary>
    public string? GroupRuleBeforeUpdate { get; set; }

    public string? GroupRuleAfterUpdate { get; set; }

    /// <summary>
    /// Whether that group is the location's common users group
    /// </summary>
    public bool IsCommonUsersGroup { get; set; }
    #endregion
}
