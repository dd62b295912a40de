/*
 * Edits a Gherkin feature file as text, leaving everything outside the edited spans as it was.
 * Public methods map tags, scenarios and examples to character offsets in the originally loaded
 * content and queue insert and remove operations. Flush rebuilds the file by replaying every
 * operation against that original text, including operations flushed earlier. It then writes the
 * file and moves the pending operations to the flushed list. Because offsets always refer to the
 * original content, many edits can be queued from one parsed GherkinDocument without reparsing.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Synchronizer.Parsing;
using BelroDor.AzureDevOps.Synchronizer.Projects;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Gherkin
{
    public class FeatureFileUpdater : IFeatureFileUpdater
    {
        private readonly BelroDorTracer _tracer;
        /// <summary>
        /// Holds the loaded text and the content to write; every offset computed below indexes into
        /// its OriginalFileContent.
        /// </summary>
        private readonly IWritableTextFile featureFile;

        /// <summary>
        /// One queued edit: a non-null InsertedText makes it an insert at Position, otherwise it
        /// removes RemoveLength characters starting there.
        /// </summary>
        private struct Operation
        {
            public int Position;
            public int RemoveLength;
            public string? InsertedText;
            /// <summary>
            /// For removals only: also swallows neighbouring spaces and tabs and, when the removed
            /// text was alone on its line, that line's break.
            /// </summary>
            public bool EatWhitespacesAround;

            public bool IsInsert => InsertedText != null;

            public static Operation Insert(int position, string insertedText)
            {
                return new Operation {Position = position, InsertedText = insertedText};
            }

            public static Operation Remove(int position, int length, bool eatWhitespaces = false)
            {
                return new Operation {Position = position, RemoveLength = length, EatWhitespacesAround = eatWhitespaces};
            }
        }

        private readonly List<Operation> flushedOperations = new List<Operation>();
        private readonly List<Operation> operations = new List<Operation>();
        public GherkinDocument Document { get; }
        public bool WasUpdated { get; private set; }
        public bool IsDirty => operations.Any();

        public FeatureFileUpdater(GherkinDocument document, BelroDorTracer tracer)
        {
            _tracer = tracer;
            Document = document;
            featureFile = new PreserveEncodingWritableTextFile();
            // The document must be a GherkinDocumentWithSourcePath, otherwise GetSourceFilePath
            // throws NotSupportedException.
            featureFile.Load(document.GetSourceFilePath());
        }

        public void Flush()
        {
            if (!IsDirty)
                return;

            _tracer.LogDebug("Saving feature file " + Document.GetSourceFilePath(), null);

            featureFile.FileContent = CalculateUpdatedContent();
            SaveFileWithErrorHandling();
            // If saving throws, the pending operations are not moved and WasUpdated keeps its
            // value, so a later Flush writes them again.
            flushedOperations.AddRange(operations);
            operations.Clear();
            WasUpdated = true;
        }

        private string CalculateUpdatedContent()
        {
            var result = new StringBuilder(featureFile.OriginalFileContent);
            // Operations run from the highest offset down, so each edit leaves the offsets of the
            // remaining ones valid. OrderByDescending is stable, so a Remove queued before an
            // Insert at the same position runs first: on "abcXYZdef", removing 3 characters at 3
            // gives "abcdef", then inserting "Q" at 3 gives "abcQdef"; the reverse order would
            // delete the inserted text.
            foreach (var operation in flushedOperations.Concat(operations).OrderByDescending(o => o.Position))
            {
                if (operation.IsInsert)
                {
                    Debug.Assert(operation.InsertedText != null);
                    result.Insert(operation.Position, operation.InsertedText);
                }
                else
                {
                    var length = operation.RemoveLength;
                    var position = operation.Position;
                    if (operation.EatWhitespacesAround)
                    {
                        // Takes spaces and tabs after the removed text: removing "@a" at 0 from
                        // "@a @b" grows the length from 2 to 3 and leaves "@b".
                        while (IsSpecificChar(result, position + length, IsWhiteSpace))
                            length++;

                        // Spaces and tabs before the text are taken only when the removal now ends
                        // at a line break, so removing "@b" from "@a @b" also drops the space and
                        // leaves "@a".
                        while (IsSpecificChar(result, position + length, IsNewLine) &&
                            IsSpecificChar(result, position - 1, IsWhiteSpace))
                        {
                            position--;
                            length++;
                        }

                        // If the removed text was all that the line held, its line break goes too,
                        // so no empty line remains; for "  @tag" plus CRLF, the removal grows from
                        // 4 characters at '@' to the whole 8 characters.
                        if (IsSpecificChar(result, position + length, IsNewLine))
                        {
                            if (position == 0 || IsSpecificChar(result, position - 1, IsNewLine))
                                length += GetNewLineLenght(result, position + length);
                        }
                    }

                    result.Remove(position, length);
                }
            }

            return result.ToString();
        }

        private void SaveFileWithErrorHandling()
        {
            try
            {
                featureFile.Save();
            }
            catch (UnauthorizedAccessException e)
            {
                if ((File.GetAttributes(featureFile.FilePath) & FileAttributes.ReadOnly) != 0)
                    throw new BelroDorException($"Unable to update read-only file: '{featureFile.FilePath}'. Remove read-only flag and re-run synchronization.", e);
                throw new BelroDorException("Unable to write file '" + featureFile.FilePath + "'", e);
            }
        }

        /// <summary>
        /// CR and LF next to each other, in either order, count as one two-character break; two
        /// equal characters in a row are two separate breaks, so only one is counted.
        /// </summary>
        private int GetNewLineLenght(StringBuilder content, int position)
        {
            var nlChar = content[position];
            if (IsSpecificChar(content, position + 1, c => IsNewLine(c) && c != nlChar))
                return 2;
            return 1;
        }

        private bool IsSpecificChar(StringBuilder content, int position, Func<char, bool> checker)
        {
            if (position < 0 || position >= content.Length)
                return false;
            return checker(content[position]);
        }

        private bool IsWhiteSpace(char c)
        {
            return c == ' ' || c == '\t';
        }

        private bool IsNewLine(char c)
        {
            return c == '\r' || c == '\n';
        }

        public void AddTag(Scenario scenario, string tagName)
        {
            AddTagInternal(scenario, tagName);
        }

        public void RemoveTag(Scenario scenario, string tagName)
        {
            RemoveTagInternal(scenario.Tags(), tagName);
        }

        /// <summary>
        /// Of the scenario's tags that start with tagPrefix, the first is rewritten in place to
        /// tagName and the others are removed; if there are none, tagName is added as a new tag
        /// line.
        /// </summary>
        public void ReplaceTag(Scenario scenario, string tagName, string tagPrefix)
        {
            var tagsToReplace = scenario.Tags().Where(t => t.Name.StartsWith(tagPrefix)).ToArray();
            if (tagsToReplace.Any())
            {
                foreach (var tagToDelete in tagsToReplace.Skip(1))
                    RemoveTag(scenario, tagToDelete.Name);
                var firstTagToReplace = tagsToReplace[0];
                ReplaceSpan(firstTagToReplace.Location.Line, firstTagToReplace.Location.Column, firstTagToReplace.Name, tagName);
            }
            else
            {
                AddTag(scenario, tagName);
            }
        }

        public void AddFeatureTag(string tagName)
        {
            AddTagInternal(Document.Feature, tagName);
        }

        /// <summary>
        /// Inserts tagName and a line break at the start of the first existing tag's line, or of
        /// the keyword line when there are no tags, so the new tag gets its own unindented line
        /// above. The casts throw InvalidCastException if tagHolder lacks IHasLocation or
        /// IHasDescription.
        /// </summary>
        private void AddTagInternal(IHasTags tagHolder, string tagName)
        {
            var hasLocation = (IHasLocation) tagHolder;
            var hasDescription = (IHasDescription) tagHolder;

            var tagLine = tagHolder.HasTags() ? tagHolder.Tags.First().Location.Line : hasLocation.Location.Line;
            var lineStartPosition = FindLineStartPosition(featureFile.OriginalFileContent, tagLine);
            if (lineStartPosition < 0)
                throw new InvalidOperationException($"Unable to find tag insertion line for scenario '{hasDescription.Keyword}: {hasDescription.Name}' on line {tagLine}.");

            operations.Add(Operation.Insert(lineStartPosition, $"{tagName}{Environment.NewLine}"));
        }

        public void RemoveFeatureTag(string tagName)
        {
            RemoveTagInternal(Document.Feature.Tags, tagName);
        }

        /// <summary>
        /// Only the first tag with exactly this name is removed, and a missing tag is ignored;
        /// Location.Column is 1-based, hence the minus one.
        /// </summary>
        private void RemoveTagInternal(IEnumerable<Tag> tags, string tagName)
        {
            var tag = tags.FirstOrDefault(t => t.Name == tagName);
            if (tag == null)
                return;
            var tagLine = tag.Location.Line;
            int tagPosition = FindLineStartPosition(featureFile.OriginalFileContent, tagLine) + tag.Location.Column - 1;
            operations.Add(Operation.Remove(tagPosition, tagName.Length, eatWhitespaces: true));
        }

        protected int FindLineStartPosition(int line)
        {
            return FindLineStartPosition(featureFile.OriginalFileContent, line);
        }

        protected int FindLineEndPosition(int line)
        {
            return FindLineEndPosition(featureFile.OriginalFileContent, line);
        }

        private static int FindLineStartPosition(string fileContent, int line)
        {
            var result = 0;
            for (line--; line > 0; line--)
            {
                int index = fileContent.IndexOf('\n', result);
                if (index < 0)
                    return -1;
                result = index + 1;
            }

            return result;
        }

        /// <summary>
        /// Returns the offset of the line's first CR or LF, excluding the break itself; a final
        /// line without a break ends at the content length.
        /// </summary>
        private static int FindLineEndPosition(string fileContent, int line)
        {
            var lineStart = FindLineStartPosition(fileContent, line);
            if (lineStart < 0)
                return -1;

            var index = fileContent.IndexOfAny(new char[] {'\r', '\n'}, lineStart);
            if (index < 0)
                return fileContent.Length;
            return index;
        }

        /// <summary>
        /// Replaces the scenario from its first tag line, or its keyword line, through its last
        /// step with any data table or doc string; Examples stay in place, and the line break after
        /// the last line is kept.
        /// </summary>
        public void ReplaceScenarioWithoutExamples(Scenario scenario, string newContent)
        {
            var firstLine = GetFirstLine(scenario);
            var lastLine = GetLastLine(scenario, false);
            var replaceFrom = FindLineStartPosition(featureFile.OriginalFileContent, firstLine);
            var replaceTo = FindLineEndPosition(featureFile.OriginalFileContent, lastLine);

            newContent = newContent.TrimEnd(); // to avoid empty lines at the end

            operations.Add(Operation.Remove(replaceFrom, replaceTo - replaceFrom));
            operations.Add(Operation.Insert(replaceFrom, newContent));
        }

        /// <summary>
        /// The last Examples block wins only when includeExamples is set; otherwise the last step
        /// or its argument ends the scenario, or the keyword line if it has no steps.
        /// </summary>
        private int GetLastLine(Scenario scenario, bool includeExamples)
        {
            if (includeExamples && scenario is ScenarioOutline scenarioOutline && scenarioOutline.Examples.Any())
                return GetLastLine(scenarioOutline.Examples.Last());

            if (!scenario.Steps.Any())
                return scenario.Location.Line;

            var lastStep = scenario.Steps.Last();
            if (lastStep.Argument is DataTable table)
            {
                return table.Rows.Last().Location.Line;
            }

            if (lastStep.Argument is DocString docString)
            {
                return docString.Location.Line + (string.IsNullOrEmpty(docString.Content) ? 1 : docString.Content.Count(c => c == '\n') + 2);
                // content + """ lines (+ places when there is an empty line at the end)
            }

            return lastStep.Location.Line;
        }

        protected int GetFirstLine(Scenario scenario) => GetFirstLine((IHasTags) scenario);

        protected int GetFirstLine(IHasTags hasTags)
        {
            if (hasTags.Tags.Any())
                return hasTags.Tags.First().Location.Line;
            return ((IHasLocation) hasTags).Location.Line;
        }

        protected int GetLastLine(Examples examples)
        {
            // Body rows count only when no tag starts with "@source:"; in that case, or with an
            // empty body, the block ends at the header row.
            if (!examples.Tags.Any(t => t.Name.StartsWith("@source:")) && examples.TableBody.Any())
                return examples.TableBody.Last().Location.Line;
            return examples.TableHeader.Location.Line;
        }

        /// <summary>
        /// Removes from the start of firstLine to the end of lastLine; the final line break stays,
        /// so the block leaves an empty line unless text is inserted there.
        /// </summary>
        protected void RemoveBlock(int firstLine, int lastLine)
        {
            var replaceFrom = FindLineStartPosition(featureFile.OriginalFileContent, firstLine);
            var replaceTo = FindLineEndPosition(featureFile.OriginalFileContent, lastLine);
            operations.Add(Operation.Remove(replaceFrom, replaceTo - replaceFrom));
        }

        /// <summary>
        /// indentShift moves the start right by that many characters, so the first line keeps that
        /// much of its leading indentation.
        /// </summary>
        protected void ReplaceBlock(int firstLine, int lastLine, string newContent, int indentShift = 0)
        {
            var replaceFrom = FindLineStartPosition(firstLine) + indentShift;
            var replaceTo = FindLineEndPosition(lastLine);

            operations.Add(Operation.Remove(replaceFrom, replaceTo - replaceFrom));
            operations.Add(Operation.Insert(replaceFrom, newContent));
        }

        /// <summary>
        /// Replaces oldContent.Length characters at the 1-based column without comparing them to
        /// oldContent.
        /// </summary>
        protected void ReplaceSpan(int line, int column, string oldContent, string newContent)
        {
            var replaceFrom = FindLineStartPosition(line) + column - 1;
            var replaceTo = replaceFrom + oldContent.Length;
            operations.Add(Operation.Remove(replaceFrom, replaceTo - replaceFrom));
            operations.Add(Operation.Insert(replaceFrom, newContent));
        }

        /// <summary>
        /// With existing Examples, removes everything from the first block's first line to the last
        /// block's end and inserts examplesText at that same start; otherwise inserts at the start
        /// of the line after the scenario's last step.
        /// </summary>
        public virtual void ReplaceExamples(Scenario scenario, IDictionary<string, string>[] paramValues, string? examplesText)
        {
            int insertPosition;

            if (scenario is ScenarioOutline scenarioOutline && scenarioOutline.Examples.Any())
            {
                var firstLine = GetFirstLine(scenarioOutline.Examples.First());
                RemoveBlock(firstLine, GetLastLine(scenarioOutline.Examples.Last()));
                insertPosition = FindLineStartPosition(featureFile.OriginalFileContent, firstLine);
            }
            else
            {
                var lastLine = GetLastLine(scenario, false);
                insertPosition = FindLineStartPosition(featureFile.OriginalFileContent, lastLine + 1);
            }

            operations.Add(Operation.Insert(insertPosition, examplesText!));
        }
    }
}
