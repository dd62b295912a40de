/*
 * Edits one feature file in place to keep its scenarios in step with remote test cases. The
 * constructor loads the file named by the parsed document into an EditableCodeFile. Every edit
 * then goes through that file's Updater, using positions taken from the parsed Gherkin AST, and
 * each edit path sets a shared dirty flag. Nothing is written to disk until Flush saves the file
 * and clears the flag. Parser line and column values are one-based, so they are shifted down by
 * one to form the zero-based CodePosition values the code file uses.
 */
using Gherkin.Ast;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;
using BelroDor.AzureDevOps.Utils.Code;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace BelroDor.AzureDevOps.Gherkin
{
    public class FeatureFileUpdater : LocalTestCaseContainerUpdaterBase
    {
        private readonly GherkinLocalTestCaseFormatter _formatter;
        private readonly IBelroDorTracer _tracer;
        private readonly EditableCodeFile _codeFile;
        /// <summary>
        /// Set by every method that changes the code file and cleared only by Flush, which writes
        /// nothing while it is false.
        /// </summary>
        bool _isDirty = false;
        public override bool IsDirty => _isDirty;

        /// <summary>
        /// Writes back the changes to the underlying source files if the container is dirty
        /// </summary>
        /// <returns>True if the container was dirty and written to the disc</returns>
        public override bool Flush()
        {
            if (!IsDirty)
                return false;

            _codeFile.Save();
            _isDirty = false;
            return true;
        }

        /// <summary>
        /// Through GetSourceFilePath this throws NotSupportedException unless the document is a
        /// GherkinDocumentWithSourcePath, because the file to edit is found from that path.
        /// </summary>
        public FeatureFileUpdater(GherkinDocument gherkinDocument, GherkinLocalTestCaseFormatter formatter, IBelroDorTracer tracer)
        {
            _formatter = formatter;
            _tracer = tracer;
            _codeFile = EditableCodeFile.Load(
                gherkinDocument.GetSourceFilePath());
        }

        /// <summary>
        /// Returns the text from the scenario's first tag line (or its keyword line) through its
        /// last line, with any Examples blocks included.
        /// </summary>
        public string? GetScenarioSource(ILocalTestCase localTestCase)
        {
            var scenario = localTestCase.AsScenarioLocalTestCase().Scenario;
            CodeSpan span = GetScenarioSpan(scenario, true);
            return span.Text;
        }

        public string GetFeatureSource()
        {
            return _codeFile.SourceCode;
        }

        public override void SetTestCaseLink(ILocalTestCase localTestCase, TestCaseLink testCaseLink)
        {
            if (localTestCase == null) throw new ArgumentNullException(nameof(localTestCase));
            if (testCaseLink == null) throw new ArgumentNullException(nameof(testCaseLink));

            var scenario = localTestCase.AsScenarioLocalTestCase().Scenario;
            // The dirty flag is set here rather than in AddTag, which leaves the flag alone.
            _isDirty = true;
            var newTagText = GetTagText(testCaseLink);
            // The new tag goes on its own line above the scenario's existing tags.
            AddTag(scenario, newTagText);
        }

        private static string GetTagText(TestCaseLink testCaseLink)
        {
            return $"@{testCaseLink.LinkPrefix}:{testCaseLink.TestCaseId}";
        }

        public override void UpdateTestCaseLink(ILocalTestCase localTestCase, TestCaseLink? oldTestCaseLink, TestCaseLink? newTestCaseLink)
        {
            if (localTestCase == null) throw new ArgumentNullException(nameof(localTestCase));
            if (oldTestCaseLink == null) throw new ArgumentNullException(nameof(oldTestCaseLink));

            var scenario = localTestCase.AsScenarioLocalTestCase().Scenario;
            var oldTagText = GetTagText(oldTestCaseLink);
            // The old tag is found by exact name match, so it is null when no tag carries the text
            // rebuilt from the link. In that case ReplaceTestCaseTag adds a new tag instead, and
            // RemoveTag only warns.
            var oldTag = scenario.Tags?.FirstOrDefault(t => t.Name == oldTagText);

            if (newTestCaseLink != null)
            {
                ReplaceTestCaseTag(localTestCase, oldTag, oldTagText, newTestCaseLink);
            }
            else
            {
                RemoveTag(oldTag, oldTagText);
            }
        }

        public override void UpdateArtifactLink(ILocalTestCase localTestCase, ArtifactLink? oldArtifactLink, ArtifactLink? newArtifactLink)
        {
            // Only links that came from a parsed Gherkin tag can be edited, because the tag's AST
            // location is needed to find the text to change.
            if (!(oldArtifactLink?.SourceTag is GherkinLocalTestCaseTag gherkinLocalTestCaseTag))
            {
                _tracer.LogVerbose($"Ignoring artifact link change ({oldArtifactLink?.ArtifactId} -> {newArtifactLink?.ArtifactId}), because no source tag was provided.");
                return;
            }

            if (newArtifactLink != null)
            {
                // The new link's prefix wins, and the old tag's prefix is kept otherwise. With
                // neither, the tag is just "@id". Example: prefix "story", id 12 and label "Login
                // page" give "@story:12:Login_page".
                var linkPrefix = newArtifactLink.LinkPrefix ?? gherkinLocalTestCaseTag.Prefix;
                string newTagText = linkPrefix == null ? $"@{newArtifactLink.ArtifactId}" : $"@{linkPrefix}:{newArtifactLink.ArtifactId}";
                if (newArtifactLink.Label != null)
                {
                    newTagText += ":" + newArtifactLink.Label.Replace(' ', '_'); //underscores are turned to space on parsing
                }

                ReplaceTag(gherkinLocalTestCaseTag.GherkinTag, newTagText);
            }
            else
            {
                RemoveTag(gherkinLocalTestCaseTag.GherkinTag);
            }
        }

        private void ReplaceTestCaseTag(ILocalTestCase localTestCase, Tag? oldTag, string oldTagText, TestCaseLink newTestCaseLink)
        {
            var newTagText = GetTagText(newTestCaseLink);
            // Without a location the old tag cannot be found in the text, so a fresh link tag is
            // added above the scenario instead.
            if (oldTag?.Location == null)
            {
                _tracer.TraceWarning($"Unable to find existing scenario tag '{oldTagText}'. Adding the new tag '{newTagText}' instead of replacing the old one.");
                SetTestCaseLink(localTestCase, newTestCaseLink);
                return;
            }

            // oldTagText equals the found tag's name here, because the tag was matched on it, so
            // the span covers exactly that tag.
            ReplaceTag(oldTag, newTagText, oldTagText);
        }

        private void ReplaceTag(Tag oldTag, string newTagText, string? oldTagText = null)
        {
            oldTagText ??= oldTag.Name;
            _isDirty = true;
            // The span starts at the tag's own position and covers only its length, so other tags
            // on the same line stay untouched.
            var span = new CodeSpan(_codeFile, new CodePosition(oldTag.Location.Line - 1, oldTag.Location.Column - 1), oldTagText.Length);
            _codeFile.Updater.Replace(span, newTagText);
        }

        private void RemoveTag(Tag? oldTag, string? oldTagText = null)
        {
            if (oldTag?.Location == null)
            {
                _tracer.TraceWarning($"Unable to find existing scenario tag '{oldTagText}'.");
                return;
            }

            oldTagText ??= oldTag.Name;
            _isDirty = true;
            var oldTagPosition = new CodePosition(oldTag.Location.Line - 1, oldTag.Location.Column - 1);
            var tagSpan = new CodeSpan(_codeFile, oldTagPosition, oldTagText.Length);
            // The span is widened over the inline whitespace after the tag, so removing one of
            // several tags on a line also drops its separator.
            tagSpan = _codeFile.ExtendEndWithInlineWhitespaces(tagSpan);
            _codeFile.Updater.Remove(tagSpan);
        }

        private void AddTag(IHasTags tagHolder, string tagText)
        {
            // GetFirstLine gives the topmost tag line, or the keyword line when there are no tags,
            // so inserting before it puts the new tag above everything that belongs to the
            // element.
            var startLine = GetFirstLine(tagHolder);
            _codeFile.Updater.InsertLineBefore(
                new CodePosition(startLine, 0),
                tagText);
        }

        /// <summary>
        /// Collects feature and rule tags without the leading '@'. This is the form that is
        /// compared with the remote tags and passed to the formatter.
        /// </summary>
        private string[] GetInheritedTags(ScenarioLocalTestCase scenarioLocalTestCase)
        {
            return (scenarioLocalTestCase.Feature.Tags ?? Enumerable.Empty<Tag>())
                .Concat(scenarioLocalTestCase.Rule?.Tags ?? Enumerable.Empty<Tag>())
                .Select(t => t.Name.TrimStart('@'))
                .ToArray();
        }

        public override void UpdateLocalTestCase(ILocalTestCase localTestCase, TestCaseSourceData localTestCaseSource, TestCaseSourceData transformedRemoteTestCase, TestCaseLink? testCaseLink)
        {
            var scenarioLocalTestCase = localTestCase.AsScenarioLocalTestCase();
            var scenario = scenarioLocalTestCase.Scenario;
            var inheritedTags = GetInheritedTags(scenarioLocalTestCase);
            // Inherited tags that are missing from the remote test case are only reported, because
            // removing them from the Feature or Rule would change other scenarios too.
            var nonInheritedLocalTags = inheritedTags.Except(transformedRemoteTestCase.Tags).ToArray();
            if (nonInheritedLocalTags.Any())
            {
                _tracer.TraceWarning("Some inherited tags have been removed from the Test Case. The pull command did not remove them from the 'Feature' or 'Rule' block to avoid unwanted side-effect. Please review these tags and remove them to the parent nodes if necessary: " + string.Join(", ", nonInheritedLocalTags.Select(t => "@" + t)));
            }

            var gherkinBackgroundSteps = scenarioLocalTestCase.GetBackgroundSteps().ToArray();
            // Remote background steps are matched against the local background by keyword and
            // text. Unmatched ones are only reported and never written, because a Background is
            // shared.
            var filteredBackgroundSteps = transformedRemoteTestCase.TestSteps
                .Where(ts => _formatter.IsBackgroundStep(ts))
                .Where(bs => !gherkinBackgroundSteps.Any(gbs => gbs.Step.Keyword == bs.Keyword && gbs.Step.Text == bs.Text.ToString()))
                .ToArray();
            if (filteredBackgroundSteps.Any())
            {
                _tracer.TraceWarning("Some background steps have been changed in the Test Case. The pull command did change them in the feature file to avoid unwanted side-effect. Please review these steps and apply the changes to the Background sections when if necessary: " + string.Join(", ", filteredBackgroundSteps.Select(bs => $"'{bs.Keyword}{bs.Text}'")));
            }

            // The local and remote scenarios are rendered with the same formatter and arguments,
            // so any difference in the resulting text means the scenario body needs rewriting.
            var localTagsText = _formatter.GetScenarioText(localTestCaseSource, false, inheritedTags, true);

            var filteredTransformedRemoteTestCaseWithTagsText = _formatter.GetScenarioText(transformedRemoteTestCase, false, inheritedTags, true);
            if (!localTagsText.Equals(filteredTransformedRemoteTestCaseWithTagsText))
            {
                _isDirty = true;
                // The replacement text starts with the test case link tag on its own line,
                // followed by the formatted remote scenario with trailing whitespace trimmed.
                var newTagText = $"@{testCaseLink.LinkPrefix}:{testCaseLink.TestCaseId}" +
                                 Environment.NewLine +
                                 filteredTransformedRemoteTestCaseWithTagsText.TrimEnd();

                // The span excludes Examples, which are handled separately below based on the
                // parameter values.
                CodeSpan scenarioSpan = GetScenarioSpan(scenario, false);
                _codeFile.Updater.Replace(scenarioSpan, newTagText);
            }

            // Parameter sets are compared in order, each set by CollectionEquivalenceComparer.
            // Only a difference causes the Examples to be rewritten.
            if (!transformedRemoteTestCase.ParamValues.SequenceEqual(localTestCaseSource.ParamValues, CollectionEquivalenceComparer<TestCaseParameters, TestCaseParameterData>.Instance))
            {
                _isDirty = true;
                var paramText = _formatter.GetScenarioOutlineExamplesText(transformedRemoteTestCase.ParamValues).TrimEnd();
                var scenarioOutline = scenario as ScenarioOutline;
                if (scenarioOutline != null && scenarioOutline.Examples.Any())
                {
                    // The span runs from the first Examples block's first line (its tags, if any)
                    // to the end of the last block's last line, so every block is replaced by the
                    // newly formatted text.
                    var existingExampleSpan = new CodeSpan(
                        _codeFile,
                        new CodePosition(GetFirstLine(scenarioOutline.Examples.First()), 0),
                        _codeFile.GetLineEndPosition(GetLastLine(scenarioOutline.Examples.Last()), false));

                    _codeFile.Updater.Replace(existingExampleSpan, paramText);
                }
                else
                {
                    // When there are no Examples yet, the formatted text is inserted as new lines
                    // after the scenario's last line.
                    var scenarioEndLine = GetLastLine(scenario, false);
                    _codeFile.Updater.InsertLineAfter(
                        _codeFile.GetLineEndPosition(scenarioEndLine, false),
                        paramText);
                }
            }
        }

        /// <summary>
        /// Covers whole lines, from column zero of the first line to the end of the last line.
        /// </summary>
        private CodeSpan GetScenarioSpan(Scenario scenario, bool includeExamples)
        {
            var startLine = GetFirstLine(scenario);
            var endLine = GetLastLine(scenario, includeExamples);

            return new CodeSpan(
                _codeFile,
                new CodePosition(startLine, 0),
                _codeFile.GetLineEndPosition(endLine, false));
        }

        /// <summary>
        /// A tagged element starts at its first tag and an untagged one at its own location. The
        /// latter needs the object to also implement IHasLocation.
        /// </summary>
        private int GetFirstLine(IHasTags hasTags)
        {
            if (hasTags.Tags.Any())
                return hasTags.Tags.First().Location.Line - 1;

            return ((IHasLocation)hasTags).Location.Line - 1;
        }

        /// <summary>
        /// Finds the scenario's zero-based last line by checking, in order, the Examples (when
        /// requested), the last step and its argument, the description, and finally the keyword
        /// line.
        /// </summary>
        private int GetLastLine(Scenario scenario, bool includeExamples)
        {
            if (includeExamples && scenario is ScenarioOutline scenarioOutline && scenarioOutline.Examples.Any())
                return GetLastLine(scenarioOutline.Examples.Last());

            if (scenario.Steps.Any())
            {
                var lastStep = scenario.Steps.Last();
                // A data table ends on its last row.
                if (lastStep.Argument is DataTable table)
                    return table.Rows.Last().Location.Line - 1;

                if (lastStep.Argument is  DocString docString)
                    return docString.Location.Line - 1 + 
                           (string.IsNullOrEmpty(docString.Content) ? 1 : 
                               (docString.Content.Count(c=>c=='\n') + 2));

                return lastStep.Location.Line - 1;
            }

            if (!string.IsNullOrEmpty(scenario.Description))
            {
                // Starts on the line after the keyword and skips blank lines to reach the first
                // description line. Each line break in the description then adds one more line.
                var line = scenario.Location.Line + 1 - 1;
                while (string.IsNullOrWhiteSpace(_codeFile.GetLine(line)))
                    line++;

                return line + scenario.Description.Count(c => c == '\n'); 
            }

            return scenario.Location.Line - 1;
        }

        protected int GetLastLine(Examples examples)
        {
            // A block tagged with an "@source:" tag, or one with no body rows, is treated as
            // ending at its header row.
            if (!examples.Tags.Any(t => t.Name.StartsWith("@source:")) && examples.TableBody.Any())
                return examples.TableBody.Last().Location.Line - 1;

            return examples.TableHeader.Location.Line - 1;
        }
    }
}
