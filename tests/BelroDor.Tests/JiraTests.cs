/*
 * Checks that a Jira rich-text field value is read into a typed node tree, that a text node in
 * that tree can be edited in place, and that the edit appears in the JSON written with the REST
 * connection's default serializer settings.
 */
using System.Collections.Generic;
using BelroDor.Integration.Jira.RestApi.Models.Adf;
using BelroDor.Integration.RestApiServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BelroDor.Tests
{
    public class JiraTests
    {
        [Fact]
        public void Adf_field_value_is_read_into_block_and_inline_nodes_and_written_back_with_its_edits()
        {
            // A rich-text (ADF) field value as Jira sends it.
            var fieldValue = JObject.Parse(
                "{\"type\":\"doc\",\"version\":1,\"content\":[" +
                "{\"type\":\"paragraph\",\"content\":[{\"type\":\"text\",\"text\":\"Given a step\"}]}," +
                "{\"type\":\"rule\"}]}");

            // The top-level nodes end up in Document.Content in the same order as in the JSON, so
            // index 0 is the paragraph and index 1 is the rule.
            var adfText = AdfText.FromJObject(fieldValue);

            // Nodes with content are blocks, the others inline.
            var paragraph = Assert.IsType<AdfBlockNode>(adfText.Document.Content[0]);
            Assert.IsType<AdfInlineNode>(adfText.Document.Content[1]);
            // The test relies on ToString of a text node returning its text.
            Assert.Equal("Given a step", paragraph.Content[0].ToString());

            ((AdfInlineNode)paragraph.Content[0]).Text = "Given another step";
            var fields = new Dictionary<string, object> { ["customfield_10001"] = adfText };
            // Serializing and then parsing again lets the output be checked as JSON; indentation
            // changes only whitespace.
            var written = JObject.Parse(JsonConvert.SerializeObject(fields, RestApiConnection.GetDefaultJsonSerializerSettings(indented: true)));

            var document = written["customfield_10001"];
            Assert.Equal("doc", (string)document["type"]);
            Assert.Equal("Given another step", (string)document["content"][0]["content"][0]["text"]);
            // The rule has no content but must still be written with its type.
            Assert.Equal("rule", (string)document["content"][1]["type"]);
        }
    }
}
