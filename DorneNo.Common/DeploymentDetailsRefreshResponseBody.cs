using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace DorneNo.Common;

/// <summary>
/// Model to describe response body to the Deployment Details Refresh Post card
/// </summary>
public class DeploymentDetailsRefreshResponseBody : MessageResponseBody
{
    /// <inheritdoc />
    public DeploymentDetailsRefreshResponseBody()
    {
        // Replaces the base class default of DeploymentApproval.
        Type = MessageType.DeploymentDetails; // response to a deployment details adaptive card
    }
}
