using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace DorneNo.Common;

/// <summary>
/// Request for resubmit
/// </summary>
public class ResubmitRequestBody : JsonRequestBody
{
    /// <summary>
    /// Type of resubmission. If no explicit type is sent, assume it is a Deployment Request
    /// </summary>
    [JsonProperty(PropertyName = "requestType", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("requestType")]
    public ResubmitRequestType? RequestType { get; set; } = ResubmitRequestType.DeploymentRequest;

    /// <summary>
    /// Last known AAD user ID
    /// </summary>
    [JsonProperty(PropertyName = "requestorId", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("requestorId")]
    public string? RequestorId { get; set; }

    /// <summary>
    /// DeploymentRequestConsumerRow OR PurchaseRequestConsumer.RowKey
    /// </summary>
    [JsonProperty(PropertyName = "requestRowKey", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("requestRowKey")]
    public string? RequestRowKey { get; set; }
}
