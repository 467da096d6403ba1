using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace DorneNo.Common;

/// <summary>
/// Model to describe response body to an MPC Card
/// </summary>
public class MessageResponseBody
{
    /// <summary>
    /// Property names are camel-cased, which matches the explicit names in the attributes. Relaxed
    /// escaping leaves characters such as HTML symbols unescaped in the output.
    /// </summary>
    private static JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// These settings mirror the System.Text.Json options above (camel case, nulls omitted,
    /// indented), so both serializers give equivalent JSON.
    /// </summary>
    private static JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
    {
        NullValueHandling = NullValueHandling.Ignore,
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        Formatting = Formatting.Indented
    };

    /// <summary>
    /// Serializes the message response body using newtonsoft.json serializer
    /// </summary>
    /// <returns></returns>
    public string ToNewtonsoftJson()
    {
        // Serializes the runtime type, so properties added by a subclass are included.
        return JsonConvert.SerializeObject(this, jsonSerializerSettings);
    }

    /// <summary>
    /// Serializes the message response body using System.Text.Json.Serializer.
    /// </summary>
    /// <returns></returns>
    public string ToSystemJson()
    {
        // Serializes the runtime type, as ToNewtonsoftJson does, so subclass properties are
        // included.
        return System.Text.Json.JsonSerializer.Serialize(this, GetType(), jsonSerializerOptions);
    }

    /// <summary>
    /// Indicates the type of response (approval, user input, purchase, refresh, etc.)
    /// </summary>
    [JsonProperty(PropertyName = "responseType", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("responseType")]
    public MessageType? Type { get; set; } = MessageType.DeploymentApproval;

    /// <summary>
    /// Indicates the type of DisplayCard we sent; mostly MessageCardType.AdaptiveCard to MS Teams
    /// </summary>
    [JsonProperty(PropertyName = "cardType", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("cardType")]
    public MessageCardType? CardType { get; set; } = MessageCardType.AdaptiveCard;

    /// <summary>
    /// Enum repersenting an action: Approve, Deny, Refresh, Continue
    /// </summary>
    [JsonProperty(PropertyName = "action", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("action")]
    public MessageButtonAction Action { get; set; } = MessageButtonAction.Refresh;

    /// <summary>
    /// Request RowKey; for correlation
    /// </summary>
    [JsonProperty(PropertyName = "requestRowKey", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("requestRowKey")]
    public string? RequestRowKey { get; set; }

    /// <summary>
    /// Recipient email address
    /// </summary>
    [JsonProperty(PropertyName = "recipientEmailAddress", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("recipientEmailAddress")]
    public string? RecipientEmailAddress { get; set; }

    /// <summary>
    /// Notification Id
    /// </summary>
    [JsonProperty(PropertyName = "notificationId", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("notificationId")]
    public string? NotificationId { get; set; }
}
