using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace DorneNo.Common;

/// <summary>
/// Model to describe response body to a alert Post card
/// </summary>
public class AlertNotificationResponseBody : MessageResponseBody
{
    /// <inheritdoc />
    public AlertNotificationResponseBody()
    {
        // Overrides the base class default of DeploymentApproval.
        Type = MessageType.AdminAlert; // response to a alert adaptive card
    }

    /// <summary>
    /// Alert Consumer RowKey; for correlation
    /// </summary>
    [JsonProperty(PropertyName = "alertRowKey", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("alertRowKey")]
    public string? AlertRowKey { get; set; }
}
