/*
 * Body that refers to one role scope tag through "@odata.id", built from a numeric or a string tag
 * id.
 */
using Microsoft.Graph.Models;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace DorneNo.Common
{
    public class RoleAssignmentTagRequestBody
    {
        public RoleAssignmentTagRequestBody(int? tagId)
        {
            // A null int? throws here, while 5 gives a URL ending in roleScopeTags('5'). The
            // string overload below rejects only null.
            ArgumentNullException.ThrowIfNull(tagId, nameof(tagId));
            ODataId = $"https://graph.microsoft.com/beta/deviceManagement/roleScopeTags('{tagId}')";
        }

        /* Sets ODataId to a string like that: https://graph.microsoft.com/beta/deviceManagement/roleScopeTags('1') */
        public RoleAssignmentTagRequestBody(string tagId)
        {
            ArgumentNullException.ThrowIfNull(tagId, nameof(tagId));
            ODataId = $"https://graph.microsoft.com/beta/deviceManagement/roleScopeTags('{tagId}')";
        }

        [JsonPropertyName("@odata.id"),Newtonsoft.Json.JsonProperty("@odata.id", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ODataId { get; set; }
    }
}
