using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace DorneNo.Common;

/// <summary>
/// Base class for messages that can be 'approved'
/// </summary>
public class MessageApprovalResponseBody : MessageResponseBody
{
    /// <summary>
    /// A string to arrive from the approving user, like "Needs more programming cowbell"
    /// </summary>
    [JsonProperty(PropertyName = "approvalComments", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("approvalComments")]
    public string? ApprovalComments { get; set; }
}
