/*
 * Turns the console output of one SpecFlow or Reqnroll scenario into a list of step results.
 * GetStepResults walks the step outputs that GetStepOutputs yields lazily; that method finds each
 * "-> done", "-> error" or similar marker line and reads the text between the previous marker and
 * this one as a step line, with an optional table or multiline argument, followed by the step's
 * own output. The step keywords that recognize the step line come from GherkinDialects, which
 * picks the Gherkin languages whose keywords start the output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Gherkin;
using BelroDor.PublishTestResults;

namespace BelroDor.SpecFlow
{
    public class SpecFlowStepResultParser : IStdOutStepResultParser
    {
        /// <summary>
        /// Unknown is the default value; the marker mapping in GetStepOutputs never produces it.
        /// </summary>
        public enum SpecFlowOutcome
        {
            Unknown,
            Failed,
            Passed,
            Pending,
            Undefined,
            BindingError,
            Skipped
        }

        /// <summary>
        /// StepText runs from the end of the previous marker through this marker, and
        /// StepOutcomePart is the marker alone. StepInfoPart is the step line with its argument,
        /// and StepMessagePart is the trimmed text between that and the marker.
        /// </summary>
        private class SpecFlowStepOutput
        {
            public SpecFlowOutcome Outcome { get; set; }
            public string OutcomeMessage { get; set; }
            public string StepInfoPart { get; set; }
            public string StepMessagePart { get; set; }
            public string StepOutcomePart { get; set; }
            public string StepText { get; set; }
            public TimeSpan? Duration { get; set; }
        }

        /// <summary>
        /// Builds a table, once per instance, of every Gherkin dialect whose language has a neutral
        /// culture name, with English as the default dialect.
        /// </summary>
        class GherkinDialects : GherkinDialectProvider
        {
            /// <summary>
            /// The dialects of the languages that Gherkin knows under a neutral culture name.
            /// </summary>
            private Dictionary<string, GherkinDialect> LanguageSettings { get; }

            public GherkinDialects() : base("en")
            {
                LanguageSettings = new Dictionary<string, GherkinDialect>();
                // The invariant culture has an empty name and is skipped, and cultures that
                // Gherkin has no dialect for are left out.
                foreach (var culture in CultureInfo.GetCultures(CultureTypes.NeutralCultures).Where(c => c.Name.Length > 0))
                {
                    if (TryGetDialect(culture.Name, null, out var dialect))
                        LanguageSettings[culture.Name] = dialect;
                }
            }

            public string[] GetStepKeywordsFromFirstLine(string firstLine)
            {
                IEnumerable<string> GetStepKeywords(GherkinDialect languageSetting)
                {
                    return languageSetting.GivenStepKeywords
                        .Concat(languageSetting.WhenStepKeywords)
                        .Concat(languageSetting.ThenStepKeywords)
                        .Concat(languageSetting.AndStepKeywords)
                        .Concat(languageSetting.ButStepKeywords);
                }

                var result = new List<string>();
                foreach (var languageSetting in LanguageSettings)
                {
                    foreach (var stepKeyword in GetStepKeywords(languageSetting.Value))
                    {
                        // A dialect is added once for each keyword that matches, so keywords can
                        // repeat until Distinct removes them at the end.
                        if (firstLine.StartsWith(stepKeyword))
                        {
                            result.AddRange(GetStepKeywords(languageSetting.Value));
                        }
                    }
                }

                // When no dialect matches, the English keywords are used, so the step regex still
                // has alternatives.
                if (!result.Any())
                {
                    result.AddRange(DefaultDialect.StepKeywords);
                }

                return result.Distinct().ToArray();
            }
        }

        readonly GherkinDialects _gherkinDialects = new GherkinDialects();

        /// <summary>
        /// Strips a leading block of "-&gt;" lines so that the first real step line is examined;
        /// the whole rest of the output is returned.
        /// </summary>
        private string StripLeadingMessageLines(string stdOut)
        {
            // Without Multiline, ^ anchors at the start of the string, so only a run of "->" lines
            // at the very top is removed; for example, "-> Loading\nGiven x\n" gives "Given x\n".
            var vsTestCaseMessageMatch = Regex.Match(stdOut, @"^(\-\>.*\r?\n)+");
            if (vsTestCaseMessageMatch.Success)
            {
                return stdOut.Substring(vsTestCaseMessageMatch.Length);
            }
            else
            {
                return stdOut;
            }
        }

        private IEnumerable<SpecFlowStepOutput> GetStepOutputs(string stdOut)
        {
            if (string.IsNullOrEmpty(stdOut))
            {
                yield break;
            }

            // A marker line such as "-> done: Steps.Add() (0.2s)" gives outcome "done" and text
            // "Steps.Add() (0.2s)". The lookbehind needs a newline before "->", so a marker on the
            // first line of the output is not matched.
            var stepPattern = @"(?<=\n)-> (?<outcome>done|error|No matching[^:]*|skipped|pending|binding error):? *(?<text>[^\r\n]*)(\r?\n)?";
            var resultRe = new Regex(stepPattern);
            var matches = resultRe.Matches(stdOut);
            if (matches.Count == 0)
            {
                yield break;
            }

            var languageKeywords = _gherkinDialects.GetStepKeywordsFromFirstLine(StripLeadingMessageLines(stdOut));
            var firstStepKeywords = string.Join("|", languageKeywords.Select(Regex.Escape));
            // Multiline lets ^ match at each line start. A step line may be followed by a table
            // block of "  |" lines or a multiline block of lines indented by two spaces, and both
            // count as part of the step info.
            var stepLineRe = new Regex(@"^\s*(" + firstStepKeywords + @").*\r?\n(  --- table step argument ---\r?\n(  \|.*\r?\n)*|  --- multiline step argument ---\r?\n(  .*\r?\n)*)?", RegexOptions.Multiline);

            var last = 0;
            foreach (Match match in matches.Cast<Match>())
            {
                // For "Given a\n-> done: S.A() (0.1s)\n", the segment before the marker is "Given
                // a\n", StepText is the whole string and StepOutcomePart is the marker line.
                var stdOutBeforeStepDoneMark = stdOut.Substring(last, match.Index - last);
                var endPosition = match.Index + match.Length;
                var stepText = stdOut.Substring(last, endPosition - last);
                var stepOutcomePart = stdOut.Substring(match.Index, endPosition - match.Index);
                var testOutcome = match.Groups["outcome"].Value;
                var outcomeMessage = match.Groups["text"].Value;

                // Any outcome the marker regex lets through that is not listed here, in practice
                // "done", counts as Passed.
                var outcome = testOutcome.Equals("error") ? SpecFlowOutcome.Failed
                    : testOutcome.StartsWith("No matching") ? SpecFlowOutcome.Undefined
                        : testOutcome.StartsWith("skipped") ? SpecFlowOutcome.Skipped
                            : testOutcome.Equals("pending") ? SpecFlowOutcome.Pending
                                : testOutcome.Equals("binding error") ? SpecFlowOutcome.BindingError
                                    : SpecFlowOutcome.Passed;

                var durationMatch = Regex.Match(match.Groups["text"].Value, @"\((?<dur>\d+\.\d+)s\)");
                // Only durations with a decimal point, such as "(0.25s)", are read, and the
                // invariant culture makes the "." parse independent of the machine's locale.
                var duration = !durationMatch.Success ? (TimeSpan?)null : TimeSpan.FromSeconds(double.Parse(durationMatch.Groups["dur"].Value, CultureInfo.InvariantCulture));

                string stepInfoPart = null;
                string stepMessagePart = null;

                var innerMatch = stepLineRe.Match(stdOutBeforeStepDoneMark);
                // Without a recognized step line, StepInfoPart and StepMessagePart stay null.
                if (innerMatch.Success)
                {
                    var innerEndPosition = innerMatch.Index + innerMatch.Length;
                    stepInfoPart = stdOutBeforeStepDoneMark.Substring(0, innerEndPosition);
                    stepMessagePart = stdOutBeforeStepDoneMark.Substring(innerEndPosition);
                }

                yield return new SpecFlowStepOutput
                {
                    Outcome = outcome,
                    OutcomeMessage = outcomeMessage,
                    StepText = stepText,
                    StepOutcomePart = stepOutcomePart,
                    Duration = duration,
                    StepInfoPart = stepInfoPart,
                    StepMessagePart = string.IsNullOrWhiteSpace(stepMessagePart) ? null : stepMessagePart.Trim()
                };

                // The next step's segment starts right after this marker.
                last = endPosition;
            }
        }

        /// <summary>
        /// Returns null, not an empty list, both for empty output and for output without any
        /// markers.
        /// </summary>
        public virtual List<TestRunTestStepResult> GetStepResults(string stdOut)
        {
            if (string.IsNullOrEmpty(stdOut))
            {
                return null;
            }

            var stepResults = new List<TestRunTestStepResult>();
            foreach (var stepOutput in GetStepOutputs(stdOut))
            {
                // Skipped becomes NotExecuted and Passed stays Passed, while error, undefined,
                // pending and binding error all become Failed; only these four get an error
                // message.
                stepResults.Add(new TestRunTestStepResult
                {
                    Outcome = stepOutput.Outcome == SpecFlowOutcome.Passed
                        ? TestOutcome.Passed
                        : stepOutput.Outcome == SpecFlowOutcome.Skipped
                            ? TestOutcome.NotExecuted
                            : TestOutcome.Failed,
                    ErrorMessage = stepOutput.Outcome == SpecFlowOutcome.Failed
                        ? stepOutput.OutcomeMessage
                        : stepOutput.Outcome == SpecFlowOutcome.Undefined
                            ? "Undefined: No matching step definition found for the step."
                            : stepOutput.Outcome == SpecFlowOutcome.Pending
                                ? "Pending: The step definition is not implemented."
                                : stepOutput.Outcome == SpecFlowOutcome.BindingError
                                    ? "Binding error: " + stepOutput.OutcomeMessage
                                    : null,
                    Duration = stepOutput.Duration,
                    StdOut = stepOutput.StepMessagePart
                });
            }

            if (!stepResults.Any())
            {
                return null;
            }

            return stepResults;
        }
    }
}
