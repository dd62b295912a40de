/*
 * Converts AdfText to and from JSON. A JSON object is wrapped as is, and writing emits the object
 * chosen by GetJObjectValue.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace BelroDor.Integration.Jira.RestApi.Models.Adf
{
    public class AdfTextJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(JTokenType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken token = JToken.Load(reader);

            // Only a JSON object produces an AdfText. Null, strings and arrays give null.
            if (token.Type == JTokenType.Object )
            {
                return new AdfText((JObject)token, serializer);
            }
            return null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (!(value is AdfText adfText)) { writer.WriteNull(); return; }

            // Streaming the cached or rebuilt JObject token by token writes back the original
            // fields untouched when the document was not edited.
            if (adfText.GetJObjectValue(serializer) is JObject jo)
            {
                using (var jTokenReader = jo.CreateReader())
                {
                    writer.WriteToken(jTokenReader);
                }
            }
            else
                writer.WriteNull();
        }
    }
}
