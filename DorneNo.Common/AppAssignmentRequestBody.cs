/*
 * Builds the JSON body that assigns one app to a group, taking the intent, the target group and
 * the platform-specific settings from an AppEntity. The constructor makes every choice: Settings
 * gets the macOS or iOS settings type from the app's Platform, and Target gets the install or
 * remove group from the intent. AppAssignmentRequestBodyTarget and
 * AppAssignmentRequestBodySettings are nested objects. The inherited JsonRequestBody serializers
 * write them as "target" and "settings" and drop any property left null.
 */
using DorneNo.Common.Entities;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace DorneNo.Common
{
    /*
     * Endpoint: https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/{app-id}/assign
     * Method: POST
     * Content-Type: application/json
     * Request Body Example:
     * -----------------------------------------------------------------------------------------
     * {"mobileAppAssignments":[{"intent":"required","target":{"@odata.type":"#microsoft.graph.groupAssignmentTarget","groupId":"{group-id}"},"settings":{"@odata.type":"#microsoft.graph.iosVppAppAssignmentSettings","useDeviceLicensing":true,"vpnConfigurationId":null,"uninstallOnDeviceRemoval":false}}]}
     * -----------------------------------------------------------------------------------------
    */
    public class AppAssignmentRequestBody : JsonRequestBody
    {
        public AppAssignmentRequestBody(AppEntity app, string installIntent, bool useDeviceLicensing = true, bool uninstallOnDeviceRemoval = true, string? vpnConfigId = null)
        {
            ArgumentNullException.ThrowIfNull(app, nameof(app));

            // An empty intent throws ArgumentNullException, the same as a null one, so Intent
            // always holds text.
            if (string.IsNullOrEmpty(installIntent))
            {
                throw new ArgumentNullException(nameof(installIntent));
            }

            Intent = installIntent;

            // As of January 2025:
            // The odata type for iOS apps is #microsoft.graph.iosVppAppAssignmentSettings
            // The odata type for macOS apps is #microsoft.graph.macOsVppAppAssignmentSettings

            OdataType = "#microsoft.graph.mobileAppAssignment";
            // The iOS settings type is the default. The next check replaces it only when Platform
            // equals "Mac" in any letter case, so a value such as "macOS" keeps the iOS type.
            Settings = new AppAssignmentRequestBodySettings(useDeviceLicensing, vpnConfigId, "#microsoft.graph.iosVppAppAssignmentSettings");
            if (!string.IsNullOrEmpty(app.Platform) && app.Platform.Equals("Mac", StringComparison.OrdinalIgnoreCase))
            {
                Settings = new AppAssignmentRequestBodySettings(useDeviceLicensing, vpnConfigId, "#microsoft.graph.macOsVppAppAssignmentSettings");
            }

            // Any intent other than "uninstall" (in any case), such as "required", targets
            // InstallGroupId, while "uninstall" targets RemoveGroupId. If the chosen group id is
            // empty, Target stays null and is left out of the JSON.
            if (!installIntent.Equals("uninstall", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrEmpty(app.InstallGroupId))
                {
                    Target = new AppAssignmentRequestBodyTarget(app.InstallGroupId);
                    // UninstallOnDeviceRemoval is set only for iOS installs that have an install
                    // group. In every other case it stays null and the serializers omit it.
                    if (!string.IsNullOrEmpty(app.Platform) && app.Platform.Equals("iOS", StringComparison.OrdinalIgnoreCase))
                    {
                        Settings.UninstallOnDeviceRemoval = uninstallOnDeviceRemoval;
                    }
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(app.RemoveGroupId))
                {
                    Target = new AppAssignmentRequestBodyTarget(app.RemoveGroupId);
                }
            }

        }

        [JsonProperty("@odata.type")]
        [JsonPropertyName("@odata.type")]
        public string OdataType { get; set; }

        [JsonProperty("intent")]
        [JsonPropertyName("intent")]
        public string Intent { get; set; }

        public AppAssignmentRequestBodyTarget Target { get; set; }

        public AppAssignmentRequestBodySettings Settings { get; set; }
    }

    public class AppAssignmentRequestBodySettings
    {
        public AppAssignmentRequestBodySettings(bool useDeviceLicensing = true, string vpnConfigId = null, string odataType = "#microsoft.graph.iosVppAppAssignmentSettings")
        {
            OdataType = odataType;
            UseDeviceLicensing = useDeviceLicensing;
            // A null or empty VPN id leaves VpnConfigurationId null, so it is omitted rather than
            // sent as an empty string.
            if (!string.IsNullOrEmpty(vpnConfigId))
            {
                VpnConfigurationId = vpnConfigId;
            }
        }

        [JsonProperty("@odata.type")]
        [JsonPropertyName("@odata.type")]
        public string OdataType { get; set; }

        [JsonProperty("useDeviceLicensing")]
        [JsonPropertyName("useDeviceLicensing")]
        public bool UseDeviceLicensing { get; set; }

        [JsonProperty("uninstallOnDeviceRemoval")]
        [JsonPropertyName("uninstallOnDeviceRemoval")]
        public bool? UninstallOnDeviceRemoval { get; set; }

        [JsonProperty("vpnConfigurationId")]
        [JsonPropertyName("vpnConfigurationId")]
        public string VpnConfigurationId { get; set; }
    }

    // The Id of the group to which assign the app
    public class AppAssignmentRequestBodyTarget
    {
        public AppAssignmentRequestBodyTarget(string groupId, string odataType = "#microsoft.graph.groupAssignmentTarget")
        {
            // An empty group id is rejected like null, so every Target carries a group id.
            if (string.IsNullOrEmpty(groupId))
            {
                throw new ArgumentNullException(nameof(groupId));
            }

            OdataType = odataType;
            GroupId = groupId;
        }

        [JsonProperty("@odata.type")]
        [JsonPropertyName("@odata.type")]
        public string OdataType { get; set; }

        [JsonProperty("groupId")]
        [JsonPropertyName("groupId")]
        public string GroupId { get; set; }
    }
}
