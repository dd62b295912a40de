/*
 * Queues text edits to one feature file as insert and remove operations, then writes them all in
 * one pass when Flush is called. Callers pass Gherkin AST nodes such as scenarios, outlines,
 * examples and tags. Their 1-based line and column locations become character offsets through
 * FindLineStartPosition and FindLineEndPosition. Every offset refers to the text read at
 * construction, so Flush applies operations from the highest position down, and earlier edits
 * never shift later ones. After Flush the queue is empty, but featureFileContent and Document
 * still describe the old text, so positions for any later edit would come from that old text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Gherkin.Ast;
using BelroDor.MTM.Interfaces;
using TechTalk.SpecFlow.Parser;
using ScenarioDefinition = Gherkin.Ast.StepsContainer;

namespace BelroDor.MTM.Synchronizer
{
    public class FeatureFileUpdater : IFeatureFileUpdater
    {
        /// <summary>
        /// A pending edit: an insert when InsertedText is non-null, otherwise a removal of
        /// RemoveLength characters starting at Position.
        /// </summary>
        private struct Operation
        {
            public int Position;
            public bool IsInsert { get { return InsertedText != null; } }
            public int RemoveLength;
            public string InsertedText;
            /// <summary>
            /// When set, Flush widens the removal to take trailing spaces and tabs, and, if the
            /// line held nothing else, its leading blanks and its line break, so a tag alone on its
            /// line vanishes with the whole line.
            /// </summary>
            public bool EatWhitespacesAround;

            public static Operation Insert(int position, string insertedText)
            {
                return new Operation
                {
                    Position = position,
                    InsertedText = insertedText
                };
            }

            public static Operation Remove(int position, int length, bool eatWhitespaces = false)
            {
                return new Operation
                {
                    Position = position,
                    RemoveLength = length,
                    EatWhitespacesAround = eatWhitespaces
                };
            }
        }

        private readonly string featureFileContent;
        public SpecFlowDocument Document { get; private set; }
        public bool IsDirty { get { return operations.Any(); } }

        private readonly List<Operation> operations = new List<Operation>();

        public FeatureFileUpdater(SpecFlowDocument document)
        {
            Document = document;
            // The file is read once, and every position this class computes indexes into this
            // snapshot, not into the file as it is when Flush runs.
            featureFileContent = File.ReadAllText(document.SourceFilePath);
        }

        public void Flush()
        {
            if (!IsDirty)
                return;

            var newContent = new StringBuilder(featureFileContent);
            // OrderByDescending is a stable sort, so a Remove and an Insert queued at the same
            // Position keep their queue order. The Replace methods queue the removal first, so the
            // new text goes into the gap it leaves.
            foreach (var operation in operations.OrderByDescending(o => o.Position))
            {
                if (operation.IsInsert)
                {
                    newContent.Insert(operation.Position, operation.InsertedText);
                }
                else // remove 
                {
                    var removeLength = operation.RemoveLength;
                    var position = operation.Position;

                    // Example: removing "@a" from "@a @b\n" eats the following space, giving
                    // length 3; the next character is '@', not a line break, so only "@a " goes.
                    // Removing "@tag" from "  @tag\r\n" (previous line ending in '\n') also takes
                    // the two leading spaces and the CRLF.
                    if (operation.EatWhitespacesAround)
                    {
                        //eat following whitespaces
                        while (IsSpecificChar(newContent, position + removeLength, IsWhiteSpace))
                            removeLength++;

                        // This runs only when the removal now ends right at a line break; walking
                        // back over leading blanks leaves the rest of the line empty.
                        if (IsSpecificChar(newContent, position + removeLength, IsNewLine) &&
                            IsSpecificChar(newContent, position - 1, IsWhiteSpace))
                        {
                            // if only whilespaces between the removed block and the linebreak, let's eat the whitespaces too.
                            while (IsSpecificChar(newContent, position + removeLength, IsNewLine) &&
                                IsSpecificChar(newContent, position - 1, IsWhiteSpace))
                            {
                                position--;
                                removeLength++;
                            }
                        }

                        // The line break is eaten only if the removal starts a line (offset 0 or
                        // after a break), so a line that keeps other text keeps its break.
                        if (IsSpecificChar(newContent, position + removeLength, IsNewLine))
                        {
                            // if now we're over a linebreak, we need to eat that
                            if (position == 0 ||  // if the previous line is empty too
                                IsSpecificChar(newContent, position - 1, IsNewLine))
                            {
                                removeLength += GetNewLineLenght(newContent, position + removeLength);
                            }
                        }
                    }

                    newContent.Remove(position, removeLength);
                }
            }

            // SaveContent runs before the queue is cleared, so if it throws, the operations stay
            // queued and IsDirty stays true.
            SaveContent(Document.SourceFilePath, newContent.ToString());

            operations.Clear();
        }

        /// <summary>
        /// Only UnauthorizedAccessException is translated, with a separate message when the file
        /// has the read-only attribute; other I/O exceptions propagate unchanged.
        /// </summary>
        private static void SaveContent(string filePath, string content)
        {
            try
            {
                File.WriteAllText(filePath, content);
            }
            catch (UnauthorizedAccessException ex)
            {
                if ((File.GetAttributes(filePath) & FileAttributes.ReadOnly) != 0)
                    throw new BelroDorException(String.Format("Unable to update read-only file: '{0}'. Remove read-only flag and re-run synchronization.", filePath), ex);

                throw new BelroDorException(String.Format("Unable to write file '{0}'", filePath), ex);
            }
        }

        /// <summary>
        /// Expects a newline character at position. "\r\n" or "\n\r" count as one break of length
        /// 2, while "\n\n" counts as 1, so a following blank line is not eaten too.
        /// </summary>
        private int GetNewLineLenght(StringBuilder content, int position)
        {
            var nlChar = content[position];
            if (IsSpecificChar(content, position + 1, c => IsNewLine(c) && c != nlChar))
                return 2; // two differnt newline characters make up 1 (escaped) newline (e.g. CRLF)
            return 1;
        }

        /// <summary>
        /// Positions outside the text return false, which is what stops the whitespace-eating loops
        /// at the start and end of the content.
        /// </summary>
        private bool IsSpecificChar(StringBuilder content, int position, Func<char, bool> checker)
        {
            if (position < 0 || position >= content.Length)
                return false;
            return checker(content[position]);
        }

        private bool IsWhiteSpace(char c)
        {
            // Only space and tab count here; line breaks are tested separately by IsNewLine.
            return c == ' ' || c == '\t';
        }

        private bool IsNewLine(char c)
        {
            return c == '\r' || c == '\n';
        }

        public void AddTag(ScenarioDefinition scenarioDefinition, string tagName)
        {
            AddTagInternal((IHasTags)scenarioDefinition, tagName);
        }

        public void RemoveTag(ScenarioDefinition scenarioDefinition, string tagName)
        {
            RemoveTagInternal(scenarioDefinition.Tags(), tagName);
        }

        public void ReplaceTag(ScenarioDefinition scenarioDefinition, string tagName, string tagPrefix)
        {
            // All tags starting with the prefix: the first is rewritten in place, the rest are
            // removed, and if none exist the new tag is added on its own line.
            var replacableTags = scenarioDefinition.Tags().Where(t => t.Name.StartsWith(tagPrefix)).ToArray();
            if (replacableTags.Any())
            {
                foreach (var replacableTag in replacableTags.Skip(1))
                    RemoveTag(scenarioDefinition, replacableTag.Name);

                var tag = replacableTags[0];
                ReplaceSpan(tag.Location.Line, tag.Location.Column, tag.Name, tagName);
            }
            else
            {
                AddTag(scenarioDefinition, tagName);
            }
        }

        public void AddFeatureTag(string tagName)
        {
            AddTagInternal(Document.Feature, tagName);
        }

        private void AddTagInternal(IHasTags tagHolder, string tagName)
        {
            var locatable = (IHasLocation)tagHolder;
            var describable = (IHasDescription)tagHolder;
            // The new tag goes at the start of the first existing tag line, or of the keyword line
            // if there are no tags, as a whole new line without indentation.
            var line = tagHolder.HasTags() ? tagHolder.Tags.First().Location.Line : locatable.Location.Line;
            int position = FindLineStartPosition(featureFileContent, line);
            // A negative position means the file has fewer lines than the AST location claims.
            if (position < 0)
                throw new InvalidOperationException( string.Format("Unable to find tag insertion line for scenario '{0}: {1}' on line {2}.", describable.Keyword, describable.Name, line));

            operations.Add(Operation.Insert(position, tagName + Environment.NewLine));
        }

        public void RemoveFeatureTag(string tagName)
        {
            RemoveTagInternal(Document.Feature.Tags, tagName);
        }

        /// <summary>
        /// Only the first tag whose name matches exactly is removed; an absent tag queues nothing.
        /// </summary>
        private void RemoveTagInternal(IEnumerable<Tag> tags, string tagName)
        {
            var existingTag = tags.FirstOrDefault(t => t.Name == tagName);
            if (existingTag == null)
                return; // not found

            var line = existingTag.Location.Line;
            // Column is 1-based. Example: line start at offset 120 and column 3 give offset 122.
            var position = FindLineStartPosition(featureFileContent, line) + existingTag.Location.Column - 1;
            operations.Add(Operation.Remove(position, tagName.Length, eatWhitespaces: true));
        }

        protected int FindLineStartPosition(int line)
        {
            return FindLineStartPosition(featureFileContent, line);
        }

        protected int FindLineEndPosition(int line)
        {
            return FindLineEndPosition(featureFileContent, line);
        }

        private static int FindLineStartPosition(string fileContent, int line)
        {
            int position = 0;
            while (line > 1)
            {
                var newLinePosition = fileContent.IndexOf('\n', position);
                if (newLinePosition < 0)
                    return -1;
                position = newLinePosition + 1;
                line--;
            }
            return position;
        }

        private static int FindLineEndPosition(string fileContent, int line)
        {
            var startPosition = FindLineStartPosition(fileContent, line);
            if (startPosition < 0)
                return -1;

            // The end is the offset of the line's first '\r' or '\n', so the line break is outside
            // the range; a last line without a break ends at the text length.
            var newLinePosition = fileContent.IndexOfAny(new[] { '\n', '\r' }, startPosition);
            if (newLinePosition < 0)
                return fileContent.Length;
            return newLinePosition;
        }

        /// <summary>
        /// Replaces the text from the first tag line through the last step line, leaving any
        /// Examples and the final line break in place.
        /// </summary>
        public void ReplaceScenarioWithoutExamples(ScenarioDefinition scenarioDefinition, string newContent)
        {
            var firstLine = GetFirstLine(scenarioDefinition);
            var lastLine = GetLastLine(scenarioDefinition, includeExamples: false);

            //including the tags
            var firstPosition = FindLineStartPosition(featureFileContent, firstLine);
            var lastPosition = FindLineEndPosition(featureFileContent, lastLine);

            // The trim keeps the original line break after the block from being doubled by a
            // trailing newline in the new text.
            newContent = newContent.TrimEnd();
            operations.Add(Operation.Remove(firstPosition, lastPosition - firstPosition));
            operations.Add(Operation.Insert(firstPosition, newContent));
        }

        /// <summary>
        /// Gives the last line the scenario body occupies in the file: the last table row, the
        /// closing doc-string delimiter, the last step, or the keyword line when there are no
        /// steps.
        /// </summary>
        private int GetLastLine(ScenarioDefinition scenarioDefinition, bool includeExamples)
        {
            var scenarioOutline = scenarioDefinition as ScenarioOutline;
            if (includeExamples && scenarioOutline != null && scenarioOutline.Examples.Any())
                return GetLastLine(scenarioOutline.Examples.Last());

            if (scenarioDefinition.Steps.Any())
            {
                var step = scenarioDefinition.Steps.Last();
                var stepTable = step.Argument as DataTable;
                if (stepTable != null)
                    return stepTable.Rows.Last().Location.Line;

                var docString = step.Argument as DocString;
                if (docString != null)
                    return docString.Location.Line  + (string.IsNullOrEmpty(docString.Content) ? 1 : docString.Content.Count(c => c=='\n') + 2);
                return step.Location.Line;
            }

            return scenarioDefinition.Location.Line;
        }

        protected int GetFirstLine(ScenarioDefinition scenarioDefinition)
        {
            return GetFirstLine((IHasTags)scenarioDefinition);
        }

        protected int GetFirstLine(IHasTags hasTags)
        {
            if (hasTags.Tags.Any())
                return hasTags.Tags.First().Location.Line;

            return ((IHasLocation)hasTags).Location.Line;
        }

        protected int GetLastLine(Examples examples)
        {
            // For Examples tagged "@source:", body rows are ignored and the block is treated as
            // ending at its header row.
            bool isSourceTaggedExamples = examples.Tags.Any(t => t.Name.StartsWith("@source:"));
            if (!isSourceTaggedExamples && examples.TableBody.Any())
                return examples.TableBody.Last().Location.Line;

            return examples.TableHeader.Location.Line;
        }

        protected void RemoveBlock(int firstLine, int lastLine)
        {
            var firstPosition = FindLineStartPosition(featureFileContent, firstLine);
            var lastPosition = FindLineEndPosition(featureFileContent, lastLine);

            operations.Add(Operation.Remove(firstPosition, lastPosition - firstPosition));
        }

        protected void ReplaceBlock(int firstLine, int lastLine, string newContent, int indentShift = 0)
        {
            // indentShift moves the start right, keeping that many leading characters of the first
            // line.
            var firstPosition = FindLineStartPosition(firstLine) + indentShift;
            var lastPosition = FindLineEndPosition(lastLine);

            operations.Add(Operation.Remove(firstPosition, lastPosition - firstPosition));
            operations.Add(Operation.Insert(firstPosition, newContent));
        }

        protected void ReplaceSpan(int line, int column, string oldContent, string newContent)
        {
            // Replaces exactly oldContent.Length characters at the 1-based column, without
            // checking that the text there equals oldContent.
            var firstPosition = FindLineStartPosition(line) + column - 1;
            var lastPosition = firstPosition + oldContent.Length;

            operations.Add(Operation.Remove(firstPosition, lastPosition - firstPosition));
            operations.Add(Operation.Insert(firstPosition, newContent));
        }

        /// <summary>
        /// With existing Examples, the block from the first Examples' first line to the last one's
        /// last line is removed and the text is inserted at the same start. Otherwise the text goes
        /// at the start of the line after the scenario body.
        /// </summary>
        public virtual void ReplaceExamples(ScenarioDefinition scenarioDefinition, IDictionary<string, string>[] paramValues, string examplesText)
        {
            int position;

            var outline = scenarioDefinition as ScenarioOutline;
            if (outline != null && outline.Examples.Any())
            {
                var firstLine = GetFirstLine(outline.Examples.First());
                RemoveBlock(firstLine, GetLastLine(outline.Examples.Last()));
                position = FindLineStartPosition(featureFileContent, firstLine);
            }
            else
            {
                var lastLine = GetLastLine(scenarioDefinition, includeExamples: false);
                position = FindLineStartPosition(featureFileContent, lastLine + 1);
            }

            operations.Add(Operation.Insert(position, examplesText));
        }
    }
}
