/*
 * Wraps a JSON document body as a parsed node tree. It keeps the incoming JObject so that it can
 * be written back unchanged unless Document was edited. A constructor records a baseline
 * serialization of Document. GetJObjectValue re-serializes and compares against that baseline,
 * rebuilding the JObject only on a difference. The plain-text and document constructors leave no
 * cached JObject, so the first write always builds one.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BelroDor.Integration.RestApiServices;
using System;
using System.Collections.Generic;
using System.IO;

namespace BelroDor.Integration.Jira.RestApi.Models.Adf
{
    [JsonConverter(typeof(AdfTextJsonConverter))]
    [System.Diagnostics.DebuggerDisplay("{ToString()}")]
    public class AdfText
    {
        /// <summary>
        /// Cached JSON returned by GetJObjectValue. It starts as the raw input, so properties the
        /// models do not capture survive an unedited round trip.
        /// </summary>
        private JObject _jObjectValue;
        /// <summary>
        /// Baseline serialization of Document, used to detect edits.
        /// </summary>
        private string _originalDocumentJson = null;
        public AdfDocument Document { get; set; }
        public AdfText(JObject jObjectValue, JsonSerializer serializer)
        {
            if (serializer == null)
                throw new ArgumentNullException(nameof(serializer));

            _jObjectValue = jObjectValue ?? throw new ArgumentNullException(nameof(jObjectValue));
            Document = serializer.Deserialize<AdfDocument>(new JTokenReader(jObjectValue));
            // The baseline comes from the parsed model, not the raw JSON, so fields the models
            // drop do not count as edits.
            _originalDocumentJson = GetAdfDocumentJson(serializer);
        }

        private string GetAdfDocumentJson(JsonSerializer serializer)
        {
            var textWriter = new StringWriter();
            serializer.Serialize(textWriter, Document);
            return textWriter.ToString();
        }

        /// <summary>
        /// Builds a doc holding one paragraph with one unmarked text node. A null value flattens to
        /// just a newline.
        /// </summary>
        public AdfText(string plainTextValue)
        {
            Document = new AdfDocument()
            {
                Content = new List<AdfNode>() {
                    new AdfBlockNode() {
                        Type = "paragraph",
                        Content = new List<AdfNode>
                        {
                            new AdfInlineNode()
                            {
                                Type = "text",
                                Text = plainTextValue,
                            }
                        }
                    }
                }
            };
            // An empty baseline and a null cache force GetJObjectValue to build the JSON from
            // Document.
            _originalDocumentJson = "";
            _jObjectValue = null;
        }

        public AdfText(AdfDocument adfDocument)
        {
            Document = adfDocument;
            _originalDocumentJson = "";
            _jObjectValue = null;
        }

        public JObject GetJObjectValue(JsonSerializer serializer)
        {
            string newAdfDocJson = GetAdfDocumentJson(serializer);
            // If a text node changes from "a" to "b", the new serialization differs from the
            // baseline, so the JObject is rebuilt and the baseline updated. If nothing changed,
            // the original object is returned as is.
            if (newAdfDocJson != _originalDocumentJson || _jObjectValue == null)
            {
                _jObjectValue = JObject.FromObject(Document, serializer);
                _originalDocumentJson = newAdfDocJson;
            }
            return _jObjectValue;
        }

        public override string ToString()
        {
            return Document.ToString();
        }

        public static AdfText FromJObject(JObject jObject)
        {
            if (jObject == null)
                return null;
            // A null input returns null instead of throwing, unlike the constructor.
            var serializer = JsonSerializer.Create(RestApiConnection.GetDefaultJsonSerializerSettings(true));
            return new AdfText(jObject, serializer);
        }
    }
}
