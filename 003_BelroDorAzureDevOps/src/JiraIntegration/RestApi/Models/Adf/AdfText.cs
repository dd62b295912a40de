/*
 * Wraps a rich-text AdfDocument and controls its JSON through AdfTextJsonConverter. When built
 * from a JObject, it keeps that JObject and a JSON snapshot of the document as it was
 * deserialized. On writing, GetJObjectValue re-serializes the document and, if nothing changed,
 * returns the original JObject, so properties the model classes do not hold survive a read-write
 * round trip. Once the document has been edited, or when the text was built from a plain string or
 * a document, the JSON is rebuilt from the model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelroDor.AzureDevOps.JiraIntegration.RestApi.Models.Adf
{    
    [JsonConverter(typeof(AdfTextJsonConverter))]
    [DebuggerDisplay("{ToString()}")]
    public class AdfText
    {
        /// <summary>
        /// Raw JSON object as last read or built; it stays null until GetJObjectValue builds one
        /// for texts not created from JSON.
        /// </summary>
        private JObject _jObjectValue;
        /// <summary>
        /// Document JSON as of the moment _jObjectValue was last taken, compared against the
        /// current output to detect edits.
        /// </summary>
        private string _originalDocumentJson;

        public AdfDocument Document { get; set; }

        public AdfText(JObject jObjectValue, JsonSerializer serializer)
        {
            if (serializer == null)
                throw new ArgumentNullException(nameof(serializer));
            _jObjectValue = jObjectValue ?? throw new ArgumentNullException(nameof(jObjectValue));
            Document = serializer.Deserialize<AdfDocument>(new JTokenReader(jObjectValue));
            // The snapshot is taken with this serializer, so a later comparison made with
            // different formatting settings sees a difference and rebuilds the JSON.
            _originalDocumentJson = GetAdfDocumentJson(serializer);
        }

        private string GetAdfDocumentJson(JsonSerializer serializer)
        {
            var writer = new StringWriter();
            serializer.Serialize(writer, Document);
            var result = writer.ToString();
            return result;
        }

        public AdfText(string plainTextValue)
        {
            // The resulting document holds exactly one paragraph containing one text node with the
            // given string.
            this.Document = new AdfDocument { 
                Content = new List<AdfNode> {
                    new AdfBlockNode {
                        Type = "paragraph",
                        Content = new List<AdfNode> {
                            new AdfInlineNode {
                                Type = "text",
                                Text = plainTextValue
                            }
                        }
                    }
                }
            };
            // An empty snapshot together with a null JObject makes the first GetJObjectValue call
            // build the JSON from the document.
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
            var currentDocumentJson = GetAdfDocumentJson(serializer);
            // The whole document is serialized on every call to check for changes.
            if (currentDocumentJson != _originalDocumentJson || _jObjectValue == null)
            {
                _jObjectValue = JObject.FromObject(Document, serializer);
                _originalDocumentJson = currentDocumentJson;
            }
            return _jObjectValue;
        }

        public override string ToString()
        {
            return Document.ToString();
        }

        public static AdfText FromJObject(JObject jObject)
        {
            // A null input gives a null AdfText; otherwise the shared indented settings are used
            // for both deserializing and the snapshot.
            if (jObject == null)
                return null;
            var serializer = JsonSerializer.Create(JiraConnection.GetJsonSerializerSettings(true));
            return new AdfText(jObject, serializer);
        }
    }
}
