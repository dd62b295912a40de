using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelroDor.Utils
{
    /// <summary>
    /// Writer that re-emits comments attached as annotations by ParseJson, so settings can be
    /// rewritten without dropping them.
    /// </summary>
    internal class CommentPreservingJsonParser : JsonTextWriter
    {
        /// <summary>
        /// Comments queued to be written after the next value delimiter or closing brace, i.e.
        /// after the token they followed in the source.
        /// </summary>
        private readonly List<CommentAnnotation> writeCommentsOfTokensAtDelimiter = new List<CommentAnnotation>();

        private class CommentAnnotation
        {
            public string Value { get; }
            public bool IsAfterCloseComment { get; set; }

            public bool MultiLine => Value.Contains("\n");

            public CommentAnnotation(string value, bool isAfterCloseComment = false)
            {
                Value = value;
                IsAfterCloseComment = isAfterCloseComment;
            }
        }

        /// <summary>
        /// Depth-first pre-order walk, so tokens come out in document order and "last token at or
        /// before a position" matches source order.
        /// </summary>
        private static IEnumerable<JToken> GetAllTokens(JObject rootObject)
        {
            var itemsToProcess = new Stack<JToken>();

            itemsToProcess.Push(rootObject);
            while (itemsToProcess.Any())
            {
                var item = itemsToProcess.Pop();
                yield return item;

                if (item is JContainer container)
                {
                    foreach (var child in container.Reverse()) //children in reverse order to pop first child
                    {
                        itemsToProcess.Push(child);
                    }
                }
            }
        }

        /// <summary>
        /// Parses twice: once into a tree with comments ignored, then again with a reader that
        /// reports comments with line info, attaching each comment to the nearest preceding token.
        /// </summary>
        public static JObject ParseJson(string content)
        {
            var jObject = JObject.Parse(content, new JsonLoadSettings {CommentHandling = CommentHandling.Ignore});
            var allTokens = GetAllTokens(jObject).ToArray();

            var reader = new JsonTextReader(new StringReader(content));
            bool afterClosingBrace = false;
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.Comment && reader.Value != null)
                {
                    // Prefers the last token on the comment's own line that starts at or before
                    // it; otherwise falls back to the last token on any earlier line. A comment
                    // before every token gets no target and is dropped.
                    JToken annotationTarget = allTokens.Where(t => ((IJsonLineInfo)t).LineNumber == reader.LineNumber)
                                                       .LastOrDefault(t => ((IJsonLineInfo)t).LinePosition <= reader.LinePosition)
                                              ?? allTokens.LastOrDefault(t => ((IJsonLineInfo)t).LineNumber <= reader.LineNumber);
                    if (annotationTarget != null)
                    {
                        var commentText = reader.Value.ToString();
                        var annotation = new CommentAnnotation(commentText);

                        var annotationTargetToken = annotationTarget;
                        // Values inside a property are annotated on the property, so the comment
                        // is written after the whole name-value pair.
                        if (annotationTargetToken is JValue && annotationTargetToken.Parent is JProperty)
                        {
                            annotationTargetToken = annotationTargetToken.Parent;
                        }

                        // A comment right after a closing brace or bracket belongs after the
                        // enclosing container, not inside it, and is written once that container
                        // ends.
                        if (afterClosingBrace)
                        {
                            annotationTargetToken = annotationTargetToken.Parent;
                            annotation.IsAfterCloseComment = true;
                        }

                        annotationTargetToken.AddAnnotation(annotation);
                    }
                }
                else if (reader.TokenType == JsonToken.EndArray || reader.TokenType == JsonToken.EndObject)
                {
                    // Stays set across consecutive closing tokens and is cleared by any other
                    // token, including a comment's own follower.
                    afterClosingBrace = true;
                }
                else
                {
                    afterClosingBrace = false;
                }
            }

            return jObject;
        }

        public static string ToString(JToken token, Formatting formatting, params JsonConverter[] converters)
        {
            using (var stringWriter = new StringWriter(CultureInfo.InvariantCulture))
            {
                var jsonWriter = new CommentPreservingJsonParser(stringWriter) {Formatting = formatting};
                jsonWriter.WriteTo(token, converters);
                return stringWriter.ToString();
            }
        }

        public CommentPreservingJsonParser(TextWriter textWriter) : base(textWriter)
        {
        }

        private void WriteTo(JToken token, JsonConverter[] converters)
        {
            if (token is JArray jArray)
            {
                WriteArrayTo(jArray, converters);
            }
            else if (token is JConstructor jConstructor)
            {
                WriteConstructorTo(jConstructor, converters);
            }
            else if (token is JObject jObject)
            {
                WriteObjectTo(jObject, converters);
            }
            else if (token is JProperty jProperty)
            {
                WritePropertyTo(jProperty, converters);
            }
            else if (token is JValue jValue)
            {
                WriteValueTo(jValue, converters);
            }
        }


        private void WriteObjectTo(JObject jObject, JsonConverter[] converters)
        {
            WriteStartObject();
            // Comments that stood inside the container are written straight after its opening
            // brace; after-close ones wait for the delimiter queue.
            WriteComments(jObject.Annotations<CommentAnnotation>().Where(a => !a.IsAfterCloseComment));

            foreach (var tokenChild in jObject.Children())
            {
                WriteTo(tokenChild, converters);
            }


            WriteEndObject();
            writeCommentsOfTokensAtDelimiter.AddRange(jObject.Annotations<CommentAnnotation>().Where(a => a.IsAfterCloseComment));
        }

        private void WriteArrayTo(JArray jArray, JsonConverter[] converters)
        {
            WriteStartArray();
            WriteComments(jArray.Annotations<CommentAnnotation>().Where(a => !a.IsAfterCloseComment));
            foreach (var tokenChild in jArray.Children())
            {
                WriteTo(tokenChild, converters);
            }
            WriteEndArray();
            writeCommentsOfTokensAtDelimiter.AddRange(jArray.Annotations<CommentAnnotation>().Where(a => a.IsAfterCloseComment));
        }

        /// <summary>
        /// Queued comments go after the comma, so a line comment cannot swallow the delimiter.
        /// </summary>
        protected override void WriteValueDelimiter()
        {
            base.WriteValueDelimiter();
            WriteComments(writeCommentsOfTokensAtDelimiter);
            writeCommentsOfTokensAtDelimiter.Clear();
        }

        /// <summary>
        /// Before a closing brace there is no comma, so queued comments are flushed here and the
        /// brace follows on a fresh indented line.
        /// </summary>
        protected override void WriteEnd(JsonToken token)
        {
            WriteComments(writeCommentsOfTokensAtDelimiter, false);
            writeCommentsOfTokensAtDelimiter.Clear();
            base.WriteEnd(token);
        }

        private void WriteComments(IEnumerable<CommentAnnotation> comments, bool indentFirst = true)
        {
            foreach (CommentAnnotation c in comments)
            {
                if (indentFirst)
                {
                    WriteIndent();
                }
                else
                {
                    // Not preceded by a newline: the comment stays on the line of the token it
                    // follows.
                    WriteWhitespace(new string(IndentChar, Indentation));
                }

                // Multi-line comments must use block syntax; a line comment would end at the first
                // newline.
                if (c.MultiLine)
                {
                    WriteRaw($"/*{c.Value}*/");
                }
                else
                {
                    WriteRaw($"//{c.Value}");
                }

                // Puts the following token on a new line, since a line comment would otherwise
                // comment it out.
                if (!indentFirst)
                {
                    WriteIndent();
                }
            }
        }

        private void WritePropertyTo(JProperty jProperty, JsonConverter[] converters)
        {
            WritePropertyName(jProperty.Name);
            JToken value = jProperty.Value;
            if (value != null)
            {
                WriteTo(value, converters);
            }
            else
            {
                WriteNull();
            }

            writeCommentsOfTokensAtDelimiter.AddRange(jProperty.Annotations<CommentAnnotation>());
        }

        private void WriteValueTo(JValue jValue, JsonConverter[] converters)
        {
            jValue.WriteTo(this, converters);
            writeCommentsOfTokensAtDelimiter.AddRange(jValue.Annotations<CommentAnnotation>());
        }

        private void WriteConstructorTo(JConstructor jConstructor, JsonConverter[] converters)
        {
            jConstructor.WriteTo(this, converters);
        }
    }
}
