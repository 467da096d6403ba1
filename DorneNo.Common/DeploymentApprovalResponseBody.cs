/*
 * Models the reply to a deployment approval card, adding an app row key to the base approval
 * fields.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace DorneNo.Common;

public class DeploymentApprovalResponseBody : MessageApprovalResponseBody
{
    /// <inheritdoc />
    public DeploymentApprovalResponseBody()
    {
        Type = MessageType.DeploymentApproval; // response to a deployment adaptive card
    }

    /// <summary>
    /// Left out of ToNewtonsoftJson and ToSystemJson output when null.
    /// </summary>
    [JsonProperty(PropertyName = "appRowKey", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("appRowKey")]
    public string? AppRowKey { get; set; }
}
