/*
 * Body that adds one directory object to a group through an "@odata.id" reference. Every
 * constructor builds the same v1.0 directoryObjects URL from an id. They differ only in where the
 * id comes from: a user, group or device from either the BetaModels or the Models namespace, or a
 * plain id string.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace DorneNo.Common
{
    public class GroupAddMemberRequestBody : JsonRequestBody
    {
        public GroupAddMemberRequestBody(BetaModels.User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));
            OdataId = "https://graph.microsoft.com/v1.0/directoryObjects/" + user.Id;
        }

        public GroupAddMemberRequestBody(Models.User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));
            OdataId = "https://graph.microsoft.com/v1.0/directoryObjects/" + user.Id;
        }

        public GroupAddMemberRequestBody(BetaModels.Group group)
        {
            ArgumentNullException.ThrowIfNull(group, nameof(group));
            OdataId = "https://graph.microsoft.com/v1.0/directoryObjects/" + group.Id;
        }

        public GroupAddMemberRequestBody(Models.Group group)
        {
            ArgumentNullException.ThrowIfNull(group, nameof(group));
            OdataId = "https://graph.microsoft.com/v1.0/directoryObjects/" + group.Id;
        }

        public GroupAddMemberRequestBody(BetaModels.Device device)
        {
            ArgumentNullException.ThrowIfNull(device, nameof(device));
            OdataId = "https://graph.microsoft.com/v1.0/directoryObjects/" + device.Id;
        }

        public GroupAddMemberRequestBody(Models.Device device)
        {
            ArgumentNullException.ThrowIfNull(device, nameof(device));
            OdataId = "https://graph.microsoft.com/v1.0/directoryObjects/" + device.Id;
        }

        /// <summary>
        /// The string form uses the id directly and also rejects an empty string. The object forms
        /// check only that the object itself is not null.
        /// </summary>
        public GroupAddMemberRequestBody(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                throw new ArgumentNullException(nameof(deviceId));
            }

            OdataId = "https://graph.microsoft.com/v1.0/directoryObjects/" + deviceId;
        }

        [JsonProperty("@odata.id")]
        [JsonPropertyName("@odata.id")]
        public string OdataId { get; set; }
    }
}
