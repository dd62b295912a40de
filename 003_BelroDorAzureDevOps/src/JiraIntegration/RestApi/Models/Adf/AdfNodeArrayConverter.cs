/*
 * Reads and writes a list of AdfNode, choosing the concrete class for each element while reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelroDor.AzureDevOps.JiraIntegration.RestApi.Models.Adf
{
    public class AdfNodeArrayConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(JTokenType);
        }  

        /// <summary>
        /// Every JSON object with a "content" key becomes an AdfBlockNode, whose own Content passes
        /// through this converter again, so the whole tree is rebuilt recursively. Objects without
        /// that key become AdfInlineNode. Elements that are not objects are skipped, and a token
        /// that is not an array, such as null, reads as null.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken t = JToken.Load(reader);
            if (t.Type == JTokenType.Array)
            {
                var ja = (JArray) t;
                var result = new List<AdfNode>();
                foreach (var jo in ja.OfType<JObject>())
                {
                    if (jo.ContainsKey("content"))
                        result.Add(serializer.Deserialize<AdfBlockNode>(new JTokenReader(jo)));
                    else
                        result.Add(serializer.Deserialize<AdfInlineNode>(new JTokenReader(jo)));
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// Each element is serialized with its runtime type, so Text, Content or Version are
        /// written along with the base properties. A null or non-AdfNode value writes JSON null.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var sourceArray = value as IEnumerable<AdfNode>;
            if (sourceArray == null)
            {
                writer.WriteNull();
                return;
            }
            writer.WriteStartArray();
            foreach(var element in sourceArray)
            {
                serializer.Serialize(writer, element);
            }
            writer.WriteEndArray();
        }
    }

}
