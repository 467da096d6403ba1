/*
 * Base class that gives each request body two ways to become JSON, System.Text.Json or
 * Newtonsoft.Json. Both use shared static settings that drop null properties and camel-case any
 * name without an explicit attribute.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorneNo.Common
{
    public class JsonRequestBody
    {
        private static JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions()
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        private static JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings()
        {
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        public string ToNewtonsoftJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented, jsonSerializerSettings);
        }

        public string ToSystemJson()
        {
            // Passing GetType() makes System.Text.Json write the derived class's properties, not
            // only those declared on JsonRequestBody.
            return System.Text.Json.JsonSerializer.Serialize(this, GetType(), jsonSerializerOptions);
        }
    }
}
