/*
 * Renders acceptance criteria as Markdown text. AcceptanceCriteriaList holds AcceptanceCriterion
 * name and description pairs and writes each one as a bullet, with any description indented
 * beneath it.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BelroDor.Integration;
using BelroDor.Utils;

namespace BelroDor.Parsing
{
    public abstract class AcceptanceCriteria
    {
        public abstract string GetMarkdownText();
    }

    public class AcceptanceCriteriaList : AcceptanceCriteria
    {
        public AcceptanceCriteriaList(AcceptanceCriterion[] items)
        {
            // A null array becomes empty, so GetMarkdownText then returns an empty string.
            Items = items ?? Array.Empty<AcceptanceCriterion>();
        }

        public AcceptanceCriterion[] Items { get; }

        public override string GetMarkdownText()
        {
            var result = new System.Text.StringBuilder();
            foreach (var item in Items)
            {
                result.Append("* " + item.Name);
                if (!string.IsNullOrWhiteSpace(item.Description))
                {
                    // Two trailing spaces before a line end are a Markdown hard line break, which
                    // keeps the description under the bullet. For name "Login" and description
                    // "a\nb", the output lines are "* Login  ", "  a  " and "  b".
                    result.AppendLine("  ");
                    var descriptionLines = Regex.Split(item.Description.RemoveIndentation(), @"\r?\n");
                    // Regex.Split always yields at least one element. Every line but the last gets
                    // a break here, and the Last call below cannot fail.
                    foreach (var line in descriptionLines.Take(descriptionLines.Length - 1))
                    {
                        result.Append("  ");
                        result.Append(line);
                        result.AppendLine("  ");
                    }

                    result.Append("  ");
                    result.Append(descriptionLines.Last());
                }

                result.AppendLine();
            }

            return result.ToString();
        }
    }

    public class AcceptanceCriterion
    {
        public AcceptanceCriterion(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public virtual string Name { get; }
        public virtual string Description { get; }
    }
}
