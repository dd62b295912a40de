/*
 * Reads and writes the Content list of block nodes. On read, each JSON object is typed by whether
 * it has a content key, and block nodes recurse through this converter for their own children. On
 * write, nodes go out in order inside one array.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Integration.Jira.RestApi.Models.Adf
{
    public class AdfNodeArrayConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(JTokenType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken token = JToken.Load(reader);

            if (token.Type == JTokenType.Array)
            {
                var array = (JArray)token;
                var result = new List<AdfNode>();
                // Array elements that are not objects are dropped. An object with a "content" key
                // becomes a block node even if that array is empty, and any other object becomes
                // an inline node.
                foreach (var o in array.OfType<JObject>())
                {
                    if (o.ContainsKey("content"))
                        result.Add(serializer.Deserialize<AdfBlockNode>(new JTokenReader(o)));
                    else
                        result.Add(serializer.Deserialize<AdfInlineNode>(new JTokenReader(o)));
                }
                return result;
            }
            // A non-array token, including JSON null, yields null rather than an empty list. This
            // replaces the property's empty-list initializer.
            return null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Any value that is not a node sequence, including null, is written as JSON null.
            if (!(value is IEnumerable<AdfNode> nodes))
            {
                writer.WriteNull();
                return;
            }

            writer.WriteStartArray();
            foreach (AdfNode node in nodes)
            {
                // Each node is written by its runtime type, so a block node's children pass
                // through this converter again.
                serializer.Serialize(writer, node);
            }
            writer.WriteEndArray();
        }
    }
}
