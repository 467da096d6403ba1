using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace DorneNo.Common
{
    public class GroupAddMemberListRequestBody : JsonRequestBody
    {
        public GroupAddMemberListRequestBody(IEnumerable<string> memberIds)
        {
            ArgumentNullException.ThrowIfNull(memberIds, nameof(memberIds));
            // Each id becomes a v1.0 directoryObjects URL, so "abc" gives a URL ending in "/abc".
            // The ids keep their input order.
            GroupMembers = memberIds.Select(i => "https://graph.microsoft.com/v1.0/directoryObjects/" + i).ToArray();
        }

        [JsonProperty("members@odata.bind")]
        [JsonPropertyName("members@odata.bind")]
        public string[] GroupMembers { get; set; }
    }
}
