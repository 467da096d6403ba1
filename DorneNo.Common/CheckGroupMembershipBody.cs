/*
 * Body that lists group ids under "ids" for a membership check; a null argument leaves the list
 * empty.
 */
using System.Text.Json.Serialization;

namespace DorneNo.Common
{
    public class CheckGroupMembershipBody : JsonRequestBody
    {
        [JsonPropertyName("ids")]
        public IEnumerable<string> Ids { get; } = new List<string>();

        public CheckGroupMembershipBody(IEnumerable<string> groupIdsToCheck = null)
        {
            if (groupIdsToCheck != null)
            {
                // Concat is deferred, so the given sequence is read only when the body is
                // serialized.
                Ids = Ids.Concat(groupIdsToCheck);
            }
        }
    }
}
