/*
 * Acceptance criteria held as Markdown text. A null input is stored as an empty string.
 */
namespace BelroDor.Parsing
{
    public class MarkdownAcceptanceCriteria : AcceptanceCriteria
    {
        public MarkdownAcceptanceCriteria(string markdownText)
        {
            MarkdownText = markdownText ?? "";
        }

        public string MarkdownText { get; }

        public override string GetMarkdownText()
        {
            return MarkdownText;
        }
    }
}
