/*
 * Json.NET converter attached to AdfText: it reads a JSON object into an AdfText and writes back
 * the JObject that AdfText provides.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelroDor.AzureDevOps.JiraIntegration.RestApi.Models.Adf
{
    public class AdfTextJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(JTokenType);
        }  

        /// <summary>
        /// Passing the active serializer lets AdfText take its snapshot with the same settings used
        /// later for writing. A token that is not an object, such as null or a string, reads as
        /// null.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken t = JToken.Load(reader);
            if (t.Type == JTokenType.Object)
            {
                return new AdfText((JObject) t, serializer);
            }
            return null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (!(value is AdfText adfValue))
            {
                writer.WriteNull();
            }
            else
            {
                // A value that is not an AdfText, or an AdfText whose JObject is null, writes JSON
                // null.
                var jo = adfValue.GetJObjectValue(serializer);
                if (jo == null)
                {
                    writer.WriteNull();
                }
                else
                    writer.WriteToken(jo.CreateReader());
            }
        }
    }
}
