using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace DorneNo.Common;

/// <summary>
/// Model to describe response body to the Purchase Details Refresh Post card
/// </summary>
public class PurchaseDetailsRefreshResponseBody : MessageResponseBody
{
    /// <inheritdoc />
    public PurchaseDetailsRefreshResponseBody()
    {
        // Replaces the base class default of DeploymentApproval.
        Type = MessageType.PurchaseDetails; // response to a purchase adaptive card
    }
}
