/*
 * Models the reply to a purchase approval card, adding an app row key to the base approval fields.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace DorneNo.Common;

public class PurchaseApprovalResponseBody : MessageApprovalResponseBody
{
    /// <inheritdoc />
    public PurchaseApprovalResponseBody()
    {
        // Replaces the base class default, DeploymentApproval.
        Type = MessageType.PurchaseApproval; // response to a purchase adaptive card
    }

    [JsonProperty(PropertyName = "appRowKey", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("appRowKey")]
    public string? AppRowKey { get; set; }
}
