/*
 * Body for creating a role assignment: a bind URL for the role definition, a display name,
 * members, a scope type and optional bind URLs for scope tags. It does not derive from
 * JsonRequestBody. Instead, the Serialize extension ToJson and the static FromJson use the
 * Newtonsoft settings in Converter. Each property's Newtonsoft attribute drops nulls, so Id and
 * ResourceScopes, which the constructor never sets, are left out of ToJson output unless assigned.
 */
using System.Text.Json.Serialization;

namespace DorneNo.Common
{
    /*
        * Endpoint: https://graph.microsoft.com/beta/deviceManagement/roleAssignments
        * Content-Type: application/json; charset=utf-8
        * Method: POST
    */
    public class RoleAssignmentRequestBody
    {
        /// <summary>
        /// Newtonsoft uses this public parameterless constructor in FromJson, so deserializing does
        /// not run the validating constructor.
        /// </summary>
        public RoleAssignmentRequestBody()
        {
        }

        public RoleAssignmentRequestBody(string roleId, string roleAssignmentName, IEnumerable<string> roleAssignmentMembers, IEnumerable<string>? scopeTags = null, string description = "Created by DorneNo", string scopeType = "allDevices")
        {
            // The checks run in this order: members, role id, name. An empty id or name counts as
            // missing, but an empty member list is accepted.
            ArgumentNullException.ThrowIfNull(roleAssignmentMembers, nameof(roleAssignmentMembers));
            if (string.IsNullOrEmpty(roleId))
            {
                throw new ArgumentNullException(nameof(roleId));
            }
            if (string.IsNullOrEmpty(roleAssignmentName))
            {
                throw new ArgumentNullException( nameof(roleAssignmentName));
            }

            // The role id is wrapped in a beta bind URL, so "r1" gives a URL ending in
            // roleDefinitions('r1'). Members are copied as given, with no URL prefix.
            RoleDefinitionOdataBind = $"https://graph.microsoft.com/beta/deviceManagement/roleDefinitions('{roleId}')";
            DisplayName = roleAssignmentName;
            Members = roleAssignmentMembers.ToArray();
            ScopeType = scopeType;
            Description = description;
            // A null scopeTags leaves the bind list null, so it is omitted. An empty collection
            // gives an empty array, which is written. Each tag becomes a roleScopeTags('<id>')
            // URL.
            if (scopeTags != null)
            {
                var scopeTagList = new List<string>();
                foreach (var s in scopeTags)
                {
                    scopeTagList.Add($"https://graph.microsoft.com/beta/deviceManagement/roleScopeTags('{s}')");
                }
                RoleScopeTagsOdataBind = scopeTagList.ToArray();
            }
        }

        /// <summary>
        /// The NullValueHandling on these attributes applies only to Newtonsoft; System.Text.Json
        /// follows whatever options its caller passes.
        /// </summary>
        [JsonPropertyName("id"), Newtonsoft.Json.JsonProperty("id", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Id { get; set; }

        [JsonPropertyName("description"), Newtonsoft.Json.JsonProperty("description", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)] 
        public string Description { get; set; }

        [JsonPropertyName("displayName"), Newtonsoft.Json.JsonProperty("displayName", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)] 
        public string DisplayName { get; set; }

        [JsonPropertyName("roleDefinition@odata.bind"), Newtonsoft.Json.JsonProperty("roleDefinition@odata.bind", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)] 
        public string RoleDefinitionOdataBind { get; set; }

        [JsonPropertyName("scopeType"), Newtonsoft.Json.JsonProperty("scopeType", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)] 
        public string ScopeType { get; set; }

        [JsonPropertyName("members"), Newtonsoft.Json.JsonProperty("members", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)] 
        public string[] Members { get; set; }

        [JsonPropertyName("resourceScopes"), Newtonsoft.Json.JsonProperty("resourceScopes", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)] 
        public string[] ResourceScopes { get; set; }

        [JsonPropertyName("roleScopeTags@odata.bind"), Newtonsoft.Json.JsonProperty("roleScopeTags@odata.bind", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)] 
        public string[] RoleScopeTagsOdataBind { get; set; }


        public static RoleAssignmentRequestBody FromJson(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<RoleAssignmentRequestBody>(json, Converter.Settings);
    }

    public static class Serialize
    {
        public static string ToJson(this RoleAssignmentRequestBody self) => Newtonsoft.Json.JsonConvert.SerializeObject(self, Converter.Settings);
    }

    internal static class Converter
    {
        /// <summary>
        /// MetadataPropertyHandling.Ignore reads names such as "$type" as ordinary properties.
        /// DateParseHandling.None keeps date-like strings as strings, and the IsoDateTimeConverter
        /// treats dates that have no offset as UTC.
        /// </summary>
        public static readonly Newtonsoft.Json.JsonSerializerSettings Settings = new()
        {
            MetadataPropertyHandling = Newtonsoft.Json.MetadataPropertyHandling.Ignore,
            DateParseHandling = Newtonsoft.Json.DateParseHandling.None,
            Converters =
            {
                new Newtonsoft.Json.Converters.IsoDateTimeConverter { DateTimeStyles = System.Globalization.DateTimeStyles.AssumeUniversal }
            }
        };
    }
}
