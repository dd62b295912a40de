/*
 * Appends test case steps to the test case being synchronized. It turns a field value into step
 * data, formats each step and inserts the results into the step list held by the artifact sync
 * context. The value may already be one step object or a sequence of them. Any other value is
 * turned into a string, split into lines, and each line is parsed for a step keyword. It throws
 * unless the synchronizer is a managed work item synchronizer whose identifier is a test case
 * identifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Analyzing;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;
using BelroDor.Configuration;

namespace BelroDor.Integration.FieldUpdaters
{
    public class AdditionalStepsUpdater : FieldUpdater
    {
        /// <summary>
        /// Insertion point counted from one. Null appends after the existing steps.
        /// </summary>
        private readonly int? _position;
        /// <summary>
        /// Copied onto every step built from text lines. Step objects passed in directly keep their
        /// own flag.
        /// </summary>
        private readonly bool _isOutcomeStep;

        /// <summary>
        /// The base gets a fixed field name and true in the argument where CustomFieldUpdater
        /// passes its removeMatchingTags flag.
        /// </summary>
        public AdditionalStepsUpdater(IFieldValueUpdater[] valueUpdaters, IValuePlaceholderResolver placeholderResolver, int? _position, bool _isOutcomeStep) 
            : base("__addTestCaseSteps", valueUpdaters, placeholderResolver, true)
        {
            this._position = _position;
            this._isOutcomeStep = _isOutcomeStep;
        }

        protected override void PerformUpdate(IArtifactSyncContext artifactSyncContext, ICustomFieldValueSynchronizer synchronizer, object value, IFieldValueUpdater valueUpdater)
        {
            if (!(synchronizer is ManagedWorkItemSynchronizer && ((ManagedWorkItemSynchronizer)synchronizer).Id is TestCaseIdentifier))
            { throw new BelroDorException(ErrorCode.StepsOnlyInTestCase, "Steps can only be added to Test Cases"); }

            var formatter = artifactSyncContext.CommandContext.AsCommandContext().ObjectContainer.Resolve<ITestCaseFormatter>();
            var keywordParser = artifactSyncContext.SourceDocument.KeywordParser;

            var steps = new List<TestCaseStepSyncData>();
            if (value is TestCaseStepSyncData)
            { steps.Add((TestCaseStepSyncData)value); }
            else if (value is IEnumerable<TestCaseStepSyncData>)
            { steps.AddRange((IEnumerable<TestCaseStepSyncData>)value); }
            else
            {
                // A null or whitespace value adds no steps, so the insert below inserts an empty
                // array.
                string valueString = value?.ToString();
                if (!string.IsNullOrWhiteSpace(valueString))
                {
                    // Splits on LF or CRLF. Every resulting line becomes a step, including an
                    // empty line between two breaks.
                    var stepLines = Regex.Split(valueString, @"\r?\n");
                    steps.AddRange(stepLines.Select(stepLine =>
                    {
                        // A line with no recognised keyword keeps its whole text and gets no
                        // keyword or prefix.
                        if (!keywordParser.TryParseStepKeyword(stepLine, out var keyword, out string stepText, out string stepPrefix))
                        {
                            return new TestCaseStepSyncData
                            {
                                Text = new ParameterizedText(stepLine),
                                IsOutcomeStep = _isOutcomeStep
                            };
                        }

                        // The regex captures the text between angle brackets as name, lazily, so
                        // "<a> and <b>" gives two matches rather than one spanning both.
                        return new TestCaseStepSyncData
                        {
                            Keyword = keyword,
                            Prefix = stepPrefix,
                            Text = ParameterizedText.Parse(stepText, new Regex(@"\<(?<name>.*?)\>")),
                            IsOutcomeStep = _isOutcomeStep
                        };
                    }));
                }
            }

            var testSteps = steps.Select(formatter.FormatStep).ToArray();
            var testStepList = artifactSyncContext.AsArtifactSyncContext().TestSteps;
            // Position must be at least 1 and is clamped to the end. With 3 existing steps,
            // position 1 inserts at index 0 and position 5 inserts at index 3.
            testStepList.InsertRange(!_position.HasValue ? testStepList.Count : Math.Min(_position.Value-1, testStepList.Count), testSteps);
        }
    }
}
