// Stand-in replacement for the Microsoft Graph beta SDK (not served by any registry): the error a
// failed beta call throws. It is its own type, distinct from the v1 Microsoft.Graph ODataError.
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;

namespace Microsoft.Graph.Beta.Models.ODataErrors;

public class ODataError : ApiException, IAdditionalDataHolder, IParsable
{
    public IDictionary<string, object> AdditionalData { get; set; } = new Dictionary<string, object>();

    /// <summary>The "error" member of the answer: its code and message.</summary>
    public MainError? Error { get; set; }

    public override string Message => Error?.Message ?? base.Message;

    public static ODataError CreateFromDiscriminatorValue(IParseNode parseNode) => new();

    public IDictionary<string, Action<IParseNode>> GetFieldDeserializers() =>
        new Dictionary<string, Action<IParseNode>> { { "error", n => Error = n.GetObjectValue(BetaParsable.Factory<MainError>()) } };

    public void Serialize(ISerializationWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.WriteObjectValue("error", Error);
        writer.WriteAdditionalData(AdditionalData);
    }
}

public class MainError : BetaParsable
{
    public string? Code { get; set; }

    public string? Message { get; set; }
}
