/*
 * Body that sends device serial numbers as the "deviceIds" array. The constructor rejects null and
 * snapshots the sequence with ToArray.
 */
using System.Text.Json.Serialization;

namespace DorneNo.Common
{
    public class DepEnrollmentProfileUpdateAssignmentBody : JsonRequestBody
    {
        public DepEnrollmentProfileUpdateAssignmentBody(IEnumerable<string> deviceSerialNumbers)
        {
            ArgumentNullException.ThrowIfNull(deviceSerialNumbers, nameof(deviceSerialNumbers));
            DeviceIds = deviceSerialNumbers.ToArray();
        }

        [JsonPropertyName("deviceIds")]
        public string[] DeviceIds { get; set; }
    }
}
