/*
 * Body that sets a managed device's name and its role scope tag ids.
 */
using System.Text.Json.Serialization;

namespace DorneNo.Common
{
    public class DeviceUpdateRequestBody : JsonRequestBody
    {
        [JsonPropertyName("roleScopeTagIds")]
        public IEnumerable<string> RoleScopeTagIds { get; set; } = new List<string>();

        public DeviceUpdateRequestBody(string managementName, IEnumerable<string> scopeTagIds = null)
        {
            ManagedDeviceName = managementName;
            // Without scope tags the empty default list stays, so "roleScopeTagIds" is sent as an
            // empty array rather than omitted.
            if (scopeTagIds != null)
            {
                RoleScopeTagIds = scopeTagIds;
            }
        }

        [JsonPropertyName("managedDeviceName")]
        public string ManagedDeviceName { get; set; }
    }
}
