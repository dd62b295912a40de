/*
 * Models a node that holds an ordered list of child nodes, which AdfNodeArrayConverter rebuilds as
 * block or inline nodes. ToString flattens the whole subtree to plain text, and
 * CreatePlainTextParagraph builds a paragraph holding a single text node.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Integration.Jira.RestApi.Models.Adf
{
    [System.Diagnostics.DebuggerDisplay("{ToString()}")]
    public class AdfBlockNode : AdfNode
    {
        [JsonConverter(typeof(AdfNodeArrayConverter))]
        public List<AdfNode> Content { get; set; } = new List<AdfNode>();
        public IEnumerable<AdfNode> GetContentOf(string type) => Content.Where(n => n.Type == type);
        public IEnumerable<AdfBlockNode> GetBlockContentOf(string type) => Content.OfType<AdfBlockNode>().Where(n => n.Type == type);
        public override string ToString()
        {
            // Children are joined with no separator. A newline is added only when the last child
            // is not a block, so nested blocks end a line once. For example, paragraph[text "a",
            // text "b"] gives "ab\n", and a doc ending with that paragraph adds nothing more.
            // Empty Content gives just a newline.
            string content = string.Join("", Content.Select(c => c.ToString()));
            if (Content.LastOrDefault() is AdfBlockNode)
                return content;
            return content + Environment.NewLine;
        }

        /// <summary>
        /// Calling with no mark types passes an empty array and gives an empty Marks list. Passing
        /// null explicitly leaves Marks null.
        /// </summary>
        public static AdfNode CreatePlainTextParagraph(string text, params string[] markTypes)
        {
            return new AdfBlockNode()
            {
                Type = "paragraph",
                Content = new List<AdfNode>() {
                    new AdfInlineNode(){
                        Type= "text",
                        Text = text,
                        Marks = markTypes?.Select(mt=> new AdfMark(){ Type = mt}).ToList()
                    }
                }
            };
        }
    }
}
