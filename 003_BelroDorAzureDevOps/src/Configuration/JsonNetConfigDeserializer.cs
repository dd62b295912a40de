/*
 * Reads configuration JSON with Json.NET, either into a new BelroDorConfiguration or onto an
 * existing one, using one shared set of serializer settings.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace BelroDor.AzureDevOps.Configuration
{
    internal class JsonNetConfigDeserializer : IConfigDeserializer
    {
        public BelroDorConfiguration Deserialize(string jsonString)
        {
            return JsonConvert.DeserializeObject<BelroDorConfiguration>(jsonString, GetJsonSerializerSettings(true));
        }

        public void DeserializeTo(string jsonString, BelroDorConfiguration configuration)
        {
            // PopulateObject sets only the members present in the JSON, so a later file can
            // override values loaded earlier into the same instance.
            JsonConvert.PopulateObject(jsonString, configuration, GetJsonSerializerSettings(true));
        }

        public static JsonSerializerSettings GetJsonSerializerSettings(bool indented)
        {
            // Property names map to camelCase, e.g. ProjectUrl reads 'projectUrl', but dictionary
            // keys such as those in DefaultValues keep their exact case; JSON nulls are skipped
            // and leave defaults in place.
            return new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver
                {
                    NamingStrategy =
                    {
                        ProcessDictionaryKeys = false
                    }
                },
                Converters = new List<JsonConverter>()
                {
                    new StringEnumConverter()
                {
                    // Enum values are read and written as camelCase strings, e.g.
                    // FeatureFileSourceType.ListFile as 'listFile'.
                    NamingStrategy = new CamelCaseNamingStrategy()
                }
            },
                Formatting = indented ? Formatting.Indented : Formatting.None,
                NullValueHandling = NullValueHandling.Ignore
            };
        }
    }
}
