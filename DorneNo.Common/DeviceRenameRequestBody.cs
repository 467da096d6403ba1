/*
 * Body that carries a new device name as "deviceName"; a null name is omitted by the serializers.
 */
using System.Text.Json.Serialization;

namespace DorneNo.Common
{
    public class DeviceRenameRequestBody : JsonRequestBody
    {
        public DeviceRenameRequestBody(string deviceName)
        {
            DeviceName = deviceName;
        }

        [JsonPropertyName("deviceName")]
        public string DeviceName { get; set; }
    }
}
