/*
 * Node of a rich-text tree that holds child nodes, which are read and written through
 * AdfNodeArrayConverter. It also has helpers that filter children by type string and that flatten
 * the tree to plain text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;

namespace BelroDor.AzureDevOps.JiraIntegration.RestApi.Models.Adf
{
    [DebuggerDisplay("{ToString()}")]
    public class AdfBlockNode : AdfNode
    {
        /// <summary>
        /// The converter decides, for each child, whether it becomes a block node or an inline
        /// node.
        /// </summary>
        [JsonConverter(typeof(AdfNodeArrayConverter))]
        public List<AdfNode> Content { get; set; } = new List<AdfNode>();

        public IEnumerable<AdfNode> GetContentOf(string type) =>
            Content.Where(n => n.Type == type);

        public IEnumerable<AdfBlockNode> GetBlockContentOf(string type) =>
            Content.OfType<AdfBlockNode>().Where(n => n.Type == type);

        /// <summary>
        /// Joins the text of all children and ends with a newline unless the last child is itself a
        /// block. As a result, a document holding paragraphs "a" and "b" gives "a", newline, "b",
        /// newline, with no doubled newline at the end.
        /// </summary>
        public override string ToString()
        {
            var result = string.Join("", Content.Select(c => c.ToString()));
            if (Content.LastOrDefault() is AdfBlockNode)
                return result;
            return result + Environment.NewLine;
        }

        /// <summary>
        /// Calling this with no marks gives an empty params array, so Marks becomes an empty list.
        /// Marks is null only when null is passed explicitly.
        /// </summary>
        public static AdfNode CreatePlainTextParagraph(string text, params string[] markTypes)
        {
            return new AdfBlockNode {
                Type = AdfNodeTypes.Paragraph,
                Content = new List<AdfNode> {
                    new AdfInlineNode {
                        Type = AdfNodeTypes.Text,
                        Text = text,
                        Marks = markTypes?.Select(mt => new AdfMark {Type = mt })?.ToList()
                    }
                }
            };
        }
    }
}
