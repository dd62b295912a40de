/*
 * Reads and writes the configuration as JSON with Json.NET through one shared settings builder.
 * The settings use camelCase property names, write enums as camelCase strings and keep dictionary
 * keys as written. Deserialize builds a new object, DeserializeTo layers JSON onto an existing
 * one, and GetConfigurationString renders it back.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.Configuration
{
    public class JsonNetConfigDeserializer : IConfigDeserializer
    {
        public BelroDorConfiguration Deserialize(string jsonString)
        {
            return JsonConvert.DeserializeObject<BelroDorConfiguration>(jsonString, GetJsonSerializerSettings(indented: true, deserialization: true));
        }

        public void DeserializeTo(string jsonString, BelroDorConfiguration configuration)
        {
            // Only properties named in the JSON are overwritten, including those set to an
            // explicit null. All other existing values stay as they are.
            JsonConvert.PopulateObject(jsonString, configuration, GetJsonSerializerSettings(indented: true, deserialization: true));
        }

        private static JsonSerializerSettings GetJsonSerializerSettings(bool indented, bool deserialization)
        {
            // Nulls are included when reading, so explicit nulls get assigned. They are ignored
            // when writing, so null properties are left out of the output.
            var resultSettings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver { NamingStrategy = { ProcessDictionaryKeys = false } }, Converters = new List<JsonConverter> { new StringEnumConverter { NamingStrategy = new CamelCaseNamingStrategy() } }, Formatting = indented ? Formatting.Indented : Formatting.None, NullValueHandling = deserialization ? NullValueHandling.Include : NullValueHandling.Ignore };
            return resultSettings;
        }
        
        public static string GetConfigurationString(BelroDorConfiguration configuration)
        {
            return JsonConvert.SerializeObject(configuration, GetJsonSerializerSettings(indented: true, deserialization: false));
        }
    }
}
