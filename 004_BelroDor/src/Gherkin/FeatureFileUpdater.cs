/*
 * Edits the text of a feature file during synchronization. It inserts link tags as "@name" lines,
 * replaces a scenario's lines when its rendered text or resource tags differ from the remote
 * version, and rewrites or appends Examples tables when parameter rows differ. Gherkin AST
 * locations are 1-based, and the private helpers turn them into 0-based line indexes for
 * CodeSpans. GetFirstLine starts at the first tag line, and the GetLastLine overloads walk
 * descriptions, data tables, doc strings and examples to find where a block ends. Each edit calls
 * SetDirty first. Changes to inherited tags and background steps are only reported as warnings,
 * never written.
 */
using System;
using System.Linq;
using Gherkin;
using Gherkin.Ast;
using BelroDor.Analyzing;
using BelroDor.Configuration;
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;
using BelroDor.Utils.Code;

namespace BelroDor.Gherkin
{
    public class FeatureFileUpdater : CodeFileSourceDocumentUpdater
    {
        /// <summary>
        /// Renders scenario and examples text. The same rendering is used both to compare old and
        /// new versions and to produce the replacement text.
        /// </summary>
        private readonly GherkinLocalTestCaseFormatter _formatter;
        /// <summary>
        /// Examples whose tags start with this prefix are treated as having an external source, so
        /// their last line is taken to be the header row.
        /// </summary>
        private const string EXTERNAL_EXAMPLES_SOURCE_TAG_PREFIX = "@source:";

        public FeatureFileUpdater(EditableCodeFile codeFile, GherkinLocalTestCaseFormatter _formatter, BelroDorConfiguration configuration, IBelroDorTracer tracer)
            : base(codeFile, configuration, tracer)
        {
            this._formatter = _formatter;
        }

        protected override string GetTagText(ILocalArtifact localArtifact, string tagName)
        {
            return "@" + tagName;
        }

        public string GetScenarioSource(ScenarioLocalTestCase scenarioLocalTestCase)
        {
            Scenario scenario = scenarioLocalTestCase.Scenario;
            return GetScenarioSpan(scenario, true).Text;
        }

        public string GetFeatureSource()
        {
            return CodeFile.SourceCode;
        }

        /// <summary>
        /// Marks the file dirty, then inserts the link tag as a new line above the artifact's first
        /// line.
        /// </summary>
        public override void SetArtifactLink(ILocalArtifact localArtifact, IdLink idLink)
        {
            if (localArtifact == null)
                throw new ArgumentNullException(nameof(localArtifact));
            if (idLink == null) 
                throw new ArgumentNullException(nameof(idLink));

            SetDirty();
            string tagText = GetTagText(localArtifact, idLink);
            AddTag(localArtifact, tagText);
        }

        /// <summary>
        /// A requirement must carry a Gherkin element that implements IHasTags, such as a Feature
        /// or Rule; otherwise a NotSupported BelroDorException is thrown. Any other artifact is
        /// resolved to its scenario.
        /// </summary>
        protected virtual void AddTag(ILocalArtifact localArtifact, string tagText)
        {
            IHasTags AsGherkinLocalRequirement(ILocalRequirement lr) =>
                  lr.SourceObject as IHasTags 
                  ?? throw new BelroDorException(ErrorCode.NotSupported, "The requirement must be a Gherkin element to perform this operation.");

            AddTag(localArtifact is ILocalRequirement ? AsGherkinLocalRequirement((ILocalRequirement)localArtifact) 
                                                      : localArtifact.AsScenarioLocalTestCase().Scenario ,
                   tagText);
        }

        /// <summary>
        /// When a tag is deleted, the span is passed to CodeFile.ExtendSpan with IsInlineWhitespace
        /// as the predicate, so inline whitespace next to the tag can be removed with it.
        /// </summary>
        protected override CodeSpan ExtendTagSpanToDelete(CodeSpan tagSourceSpan)
        {
            return CodeFile.ExtendSpan(tagSourceSpan, null, Utils.Code.CodeFile.IsInlineWhitespace);
        }

        /// <summary>
        /// GetFirstLine returns the line of the holder's first existing tag when it has tags, so
        /// the new tag line lands above those tags and not between them and the keyword.
        /// </summary>
        protected virtual void AddTag(IHasTags tagHolder, string tagText)
        {
            int beforeLine = GetFirstLine(tagHolder);
            CodeFile.Updater.InsertLineBefore(new CodePosition(beforeLine, 0), tagText);
        }

        private string[] GetInheritedTags(ScenarioLocalTestCase scenarioLocalTestCase)
        {
            return (
                scenarioLocalTestCase.Feature.Tags ?? Array.Empty<Tag>()
            ).Concat(
                scenarioLocalTestCase.Rule?.Tags ?? Array.Empty<Tag>()
            ).Select(t => t.Name.TrimStart('@')).ToArray();
        }

        /// <summary>
        /// First it warns about inherited tags missing from the remote side and about background
        /// steps that differ. It then compares both versions rendered without examples, background
        /// or inherited tags, and replaces the scenario lines if they differ. Last, it compares
        /// parameter rows and rewrites or appends Examples. The scenario span excludes examples, so
        /// the two edits touch separate line ranges.
        /// </summary>
        public override void UpdateLocalArtifact(ILocalArtifact localArtifact, ArtifactSyncData localArtifactSyncData, ArtifactSyncData transformedRemoteTestCase, IdLink idLink, ResourceLink[] resourceLinks)
        {
            ScenarioLocalTestCase localTestCase = localArtifact.AsScenarioLocalTestCase();

            Scenario scenario = localTestCase.Scenario;

            string[] inheritedTags = GetInheritedTags(localTestCase);
            // These tags live on the Feature or Rule and are left in place; they are only listed
            // in the warning.
            string[] removedInheritedTags = inheritedTags.Except(transformedRemoteTestCase.Tags).ToArray();
            if (removedInheritedTags.Any())
            {
                Tracer.TraceWarning(WarningCode.UpdaterInheritedTagsRemoved, "Some inherited tags have been removed from the Test Case. "
                    + "The pull command did not remove them from the 'Feature' or 'Rule' block to avoid unwanted side-effect. "
                    + "Please review these tags and remove them to the parent nodes if necessary: " + string.Join(", ", removedInheritedTags.Select(t => "@" + t)),
                    localArtifact: localArtifact, sourceReference: SourceReference);
            }

            var backgroundSteps = localTestCase.GetBackgroundSteps().ToArray();
            // Remote steps the formatter marks as background steps count as inconsistent when no
            // local background step has exactly the same keyword and text.
            var inconsistentBackgroundSteps = transformedRemoteTestCase.TestSteps.Where(_formatter.IsBackgroundStep).Where(bs => !backgroundSteps.Any(gbs => gbs.Item1.Keyword == bs.Keyword && gbs.Item1.Text == bs.Text.ToString())).ToArray();
            if (inconsistentBackgroundSteps.Any())
            {
                Tracer.TraceWarning(WarningCode.UpdaterBackgroundStepsChanged, "Some background steps have been changed in the Test Case. "
                                                                                + "The pull command did change them in the feature file to avoid unwanted side-effect. "
                                                                                + "Please review these steps and apply the changes to the Background sections when if necessary: " + string.Join(", ", inconsistentBackgroundSteps.Select(bs => $"'{bs.Keyword}{bs.Text}'")),
                    localArtifact: localArtifact, sourceReference: SourceReference);
            }

            // Both texts are rendered the same way, without examples, background steps and
            // inherited tags, so the comparison only reacts to changes that belong to this
            // scenario.
            string oldTestCaseText = _formatter.GetScenarioText(localArtifactSyncData, includeExamples: false, excludeTags: inheritedTags, excludeBackground: true);
            string newTestCaseText = _formatter.GetScenarioText(transformedRemoteTestCase, includeExamples: false, excludeTags: inheritedTags, excludeBackground: true);

            var resourceTagTexts = GetResourceTagTexts(localTestCase, resourceLinks);
            // Rewrites when the rendered text changed, or when the set of resource tags differs
            // even though the text is the same.
            if (!oldTestCaseText.Equals(newTestCaseText) || HasResourceTagsChanged(localTestCase, resourceTagTexts, localArtifactSyncData))
            {
                SetDirty();
                // All resource tags go on one line separated by spaces, for example "@a @b",
                // followed by a newline. With no resource links this part is empty.
                var resourceTags = resourceTagTexts.Any() ? string.Join(" ", resourceTagTexts) + Environment.NewLine : "";
                // The replaced span starts at the scenario's first tag line, so the old tags are
                // dropped and only the link tag, the resource tags and the scenario text remain.
                // Inherited tags were excluded from the rendering, so they are not repeated here.
                string newText = GetTagText(localArtifact, idLink) + Environment.NewLine + resourceTags + newTestCaseText.TrimEnd();
                var scenarioLinesSpan = GetScenarioSpan(scenario, false);
                CodeFile.Updater.Replace(scenarioLinesSpan, newText);
            }

            // Rows must match in the same order. The equality of two rows is decided by
            // CollectionEquivalenceComparer.
            bool IsSameParamValues(BelroDor.Analyzing.TestCaseDataRow[] paramValues1, BelroDor.Analyzing.TestCaseDataRow[] paramValues2)
            {
                CollectionEquivalenceComparer<TestCaseDataRow, TestCaseDataRowValue> equalityComparer = CollectionEquivalenceComparer<TestCaseDataRow, TestCaseDataRowValue>.Instance;
                return paramValues1.SequenceEqual(paramValues2, equalityComparer);
            }

            if (!IsSameParamValues(transformedRemoteTestCase.ParamValues, localArtifactSyncData.ParamValues))
            {
                SetDirty();

                // Passing null parameter names leaves the header choice to the formatter.
                string newParamText = _formatter.GetScenarioOutlineExamplesText(transformedRemoteTestCase.ParamValues, null).TrimEnd();
                // With no rows, a header can still be written if parameter names are known. They
                // come from ParameterDefinitions, or failing that from the steps. If neither gives
                // any names, the text rendered above is kept.
                if (transformedRemoteTestCase.ParamValues.Length == 0)
                {
                    string[] parameterNames = transformedRemoteTestCase.ParameterDefinitions?.Select(p => p.ParameterName).ToArray() ?? Array.Empty<string>();
                    if (parameterNames.Length == 0)
                        parameterNames = transformedRemoteTestCase.GetParameterNamesFromSteps();
                    if (parameterNames.Length != 0)
                        newParamText = _formatter.GetScenarioOutlineExamplesText(transformedRemoteTestCase.ParamValues, parameterNames).TrimEnd();
                }

                if (scenario is ScenarioOutline scenarioOutline && scenarioOutline.Examples.Any())
                {
                    //update all examples section
                    var tablesLinesSpan = new CodeSpan(CodeFile, new CodePosition(GetFirstLine(scenarioOutline.Examples.First()), 0), CodeFile.GetLineEndPosition(GetLastLine(scenarioOutline.Examples.Last())));
                    CodeFile.Updater.Replace(tablesLinesSpan, newParamText);
                }
                else
                {
                    //add examples at the end of scenario
                    int lastScenarioLine = GetLastLine(scenario, false);
                    CodeFile.Updater.InsertLineAfter(CodeFile.GetLineEndPosition(lastScenarioLine), newParamText);
                }
            }
        }

        private bool HasResourceTagsChanged(ILocalTestCase localTestCase, string[] resourceTagTexts, ArtifactSyncData localArtifactSyncData)
        {
            var localResourceLinks = localArtifactSyncData.Links.Where(l => l.SourceTag != null).Select(l => ResourceLink.CreateFromSourceTag(l.SourceTag)).ToArray();
            string[] localResourceTags = GetResourceTagTexts(localTestCase, localResourceLinks);
            return localResourceTags.Length != resourceTagTexts.Length || localResourceTags.Intersect(resourceTagTexts).Count() != localResourceTags.Length;
        }

        private string[] GetResourceTagTexts(ILocalTestCase localTestCase, ResourceLink[] resourceLinks)
        {
            // A null link array yields no tag texts.
            return (resourceLinks ?? Array.Empty<ResourceLink>()).Select(al => GetTagText(localTestCase, al)).ToArray();
        }

        /// <summary>
        /// Whole lines: from column 0 of the first line to the end of the last line.
        /// </summary>
        private CodeSpan GetScenarioSpan(Scenario scenario, bool includeExamples)
        {
            return new CodeSpan(CodeFile, new CodePosition(GetFirstLine(scenario), 0), CodeFile.GetLineEndPosition(GetLastLine(scenario, includeExamples)));
        }

        private int GetFirstLine(IHasTags hasTags)
        {
            if (hasTags.Tags.Any())
                return hasTags.Tags.First().Location.Line - 1;

            //insert before line where block is located
            return ((IHasLocation)hasTags).Location.Line - 1;
        }

        /// <summary>
        /// Returns the 0-based index of the scenario's last line. With includeExamples it is the
        /// last line of the final Examples block; otherwise it is the end of the last step's
        /// argument, the last step, or the header and description.
        /// </summary>
        private int GetLastLine(Scenario scenario, bool includeExamples)
        {
            //insert after the last table of the test steps
            if (includeExamples && scenario is ScenarioOutline scenarioOutline && scenarioOutline.Examples.Any())
                return GetLastLine(scenarioOutline.Examples.Last());

            if (scenario.Steps.Any())
            {
                Step lastStep = scenario.Steps.Last();
                if (lastStep.Argument is DataTable dataTable)
                {
                    //insert after table
                    return dataTable.Rows.Last().Location.Line - 1;
                }
                if (lastStep.Argument is DocString docString)
                {
                    //insert after doc string. If the string is empty, there is also an extra line after the doc string
                    return docString.Location.Line - 1 + (string.IsNullOrEmpty(docString.Content) ? 1 : docString.Content.Count(c => c == '\n') + 2);
                }
                return lastStep.Location.Line - 1;
            }
            return GetLastLine(scenario);
        }

        /// <summary>
        /// With a description, scanning starts on the line after the header, skips blank lines,
        /// then adds the description's newline count. For example, header index 3, blank index 4,
        /// and a two-line description give 5+1=6.
        /// </summary>
        private int GetLastLine(IHasDescription block)
        {
            Location location = ((IHasLocation)block).Location;

            if (!string.IsNullOrEmpty(block.Description))
            {
                int line = location.Line - 1 + 1; //description lines, there is at least one line of description
                while (string.IsNullOrWhiteSpace(CodeFile.GetLine(line)))
                {
                    line++;
                }

                return line + block.Description.Count(c => c == '\n');
            }
            return location.Line - 1;
        }

        /// <summary>
        /// Uses the last body row. For externally sourced examples, or examples with no body rows,
        /// the header row is used instead.
        /// </summary>
        protected int GetLastLine(Examples examples)
        {
            //determine the last line of examples. For examples with an external source, use the head row
            if (!examples.Tags.Any(t => t.Name.StartsWith(EXTERNAL_EXAMPLES_SOURCE_TAG_PREFIX)) && examples.TableBody.Any())
            {
                return examples.TableBody.Last().Location.Line - 1;
            }
            return examples.TableHeader.Location.Line - 1;
        }

        /// <summary>
        /// With includeScenarios and at least one scenario, the span runs from the rule's first tag
        /// line to the end of its last scenario, examples included. Otherwise it covers only the
        /// rule header and description.
        /// </summary>
        public string GetRuleSource(Rule rule, bool includeScenarios)
        {
            Scenario lastScenario = rule.Children.OfType<Scenario>().LastOrDefault();
            return (includeScenarios && lastScenario != null ?
                    new CodeSpan(CodeFile, new CodePosition(GetFirstLine(rule), 0), CodeFile.GetLineEndPosition(GetLastLine(lastScenario, true))) :
                    new CodeSpan(CodeFile, new CodePosition(GetFirstLine(rule), 0), CodeFile.GetLineEndPosition(GetLastLine(rule)))).Text;
        }
    }
}
