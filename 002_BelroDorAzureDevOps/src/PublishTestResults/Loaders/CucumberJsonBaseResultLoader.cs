/*
 * Turns a Cucumber-style JSON report into a LocalTestRun. The file is deserialized into the nested
 * feature, scenario, step, result and embedding classes, and each non-background scenario becomes
 * one test definition holding one result. Background steps and before/after hooks are merged into
 * the scenario's step list first. Hook and hidden steps contribute only attachments, while the
 * other steps become step results. Durations are summed from nanosecond values, error messages are
 * joined, and embeddings are split into file attachments or standard output text. Subclasses
 * supply the framework identifier, the description and the format check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.PublishTestResults.Loaders
{
    public abstract class CucumberJsonBaseResultLoader : ITestResultLoader
    {
        /// <summary>
        /// Maps known media types, matched case-insensitively, to file extensions; an embedding
        /// whose type is listed here can become an attachment even without a name, and the
        /// extension is appended to its file name.
        /// </summary>
        private static readonly Dictionary<string, string> ExtensionsByMimeType =
          new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
          {
              { "image/png", "png" },
              { "image/svg+xml", "svg" },
              { "image/tiff", "tiff" },
              { "image/bmp", "bmp" },
              { "image/gif", "gif" },
              { "image/vnd.microsoft.icon", "ico" },
              { "image/jpeg", "jpg" },
              { "image/webp", "webp" },
              { "video/x-msvideo", "avi" },
              { "video/mpeg", "mpeg" },
              { "video/ogg", "ogg" },
              { "video/mp2t", "ts" },
              { "video/webm", "webm" },
              { "video/3gpp", "3gp" },
              { "video/3gpp2", "3g2" },
              { "video/mp4", "mp4" },
          };

        /// <summary>
        /// Stored on the produced LocalTestRun as its TestFrameworkIdentifier.
        /// </summary>
        protected abstract string TestFrameworkIdentifier { get; }

        public abstract bool CanProcess(TestResultLoaderProviderArgs args);

        public abstract string ServiceDescription { get; }

        /// <summary>
        /// Reads the whole file into memory and returns one run; a feature holding only a
        /// background element produces no test definitions.
        /// </summary>
        public LocalTestRun LoadTestResult(TestResultLoaderProviderArgs args)
        {
            var jsonText = System.IO.File.ReadAllText(args.TestResultFilePath);
            var jsonResult = this.Deserialize(jsonText);
            // Shared across every scenario of the file, so generated names such as image1.png and
            // image2.png stay unique within one run.
            int attachmentCounter = 0;

            LocalTestRun result = new LocalTestRun
            {
                TestFrameworkIdentifier = this.TestFrameworkIdentifier,
            };

            foreach (var jsonFeature in jsonResult)
            {
                // Holds the latest background element's steps; it is cleared once used, so only
                // the next scenario in the same feature receives them, and a later background
                // element replaces it.
                List<CucumberJsonStepResult> backgroundSteps = null;
                foreach (var jsonScenario in jsonFeature.Elements)
                {
                    if (jsonScenario.Type == "background")
                    {
                        backgroundSteps = jsonScenario.Steps;
                    }
                    else
                    {
                        List<CucumberJsonStepResult> steps = jsonScenario.Steps;
                        if (backgroundSteps != null)
                        {
                            // Background steps go in front of the scenario's own steps before
                            // hooks are added, giving the order before hooks, background, scenario
                            // steps, after hooks.
                            steps = backgroundSteps.Concat(steps).ToList();
                            backgroundSteps = null;
                        }
                        if (jsonScenario.Before != null)
                        {
                            // GetHookSteps marks these steps hidden, so later they are skipped as
                            // step results but still count toward the scenario's error message and
                            // duration.
                            steps = GetHookSteps(jsonScenario.Before, "before").Concat(steps).ToList();
                        }
                        if (jsonScenario.After != null)
                        {
                            steps = steps.Concat(GetHookSteps(jsonScenario.After, "after")).ToList();
                        }

                        // Error message and duration are computed over the merged list, hidden
                        // hook steps included; for steps of 2,000,000,000 and 500,000,000 ns the
                        // duration is 2.5 seconds.
                        TestRunTestResult testResult = new TestRunTestResult
                        {
                            ErrorMessage = this.GetErrorMessage(steps),
                            Duration = this.GetDuration(steps),
                            Name = jsonScenario.Name,
                        };
                        if (jsonScenario.Line != null)
                        {
                            // Keeps the scenario's source line as a result property, only when the
                            // JSON gives one.
                            testResult.AddProperty("scenario-line", jsonScenario.Line.Value);
                        }

                        if (steps != null && steps.Any())
                        {
                            foreach (var step in steps)
                            {
                                var stepAttachments = this.GetAttachmentsFromEmbeddings(step.Embeddings, ref attachmentCounter);

                                // Hidden steps and steps whose keyword is before or after in any
                                // case add their attachments directly to the test result and are
                                // left out of StepResults, so they do not affect an outcome
                                // derived from steps.
                                if (step.Hidden || "before".Equals(step.Keyword, StringComparison.CurrentCultureIgnoreCase) || "after".Equals(step.Keyword, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    if (stepAttachments != null)
                                    {
                                        testResult.Attachments.AddRange(stepAttachments);
                                    }
                                    continue;
                                }

                                string errorMessage = step.Result?.ErrorMessage?.Trim();
                                // Passed by ref so that an undefined or pending step without its
                                // own message gets a default one; the scenario-level ErrorMessage
                                // was already built from the raw messages and does not include it.
                                TestOutcome outcome = this.GetStepOutcome(step.Result?.Status, args.Tracer, ref errorMessage);
                                testResult.StepResults.Add(new TestRunTestStepResult
                                {
                                    Outcome = outcome,
                                    Duration = this.GetDuration(step.Result?.Duration),
                                    ErrorMessage = errorMessage,
                                    StdOut = this.GetStdOutFromEmbeddings(step.Embeddings),
                                    Attachments = stepAttachments?.ToList(),
                                });
                            }
                        }

                        // An explicit scenario result wins; otherwise the outcome is derived from
                        // the step results just added.
                        testResult.Outcome = this.GetTestOutcome(jsonScenario.Result, testResult.StepResults, args.Tracer);
                        testResult.StdOut = TestRunTestResult.GetAggregatedStdOut(testResult.StepResults);

                        // The class name is the feature name and the test name is the scenario
                        // name with any "(uid:" suffix cut off, while the result keeps the raw
                        // scenario name.
                        TestRunTestDefinition testDefinition = new TestRunTestDefinition
                        {
                            ClassName = jsonFeature.Name,
                            Name = this.GetScenarioName(jsonScenario.Name),
                        };
                        testDefinition.Results.Add(testResult);
                        result.TestDefinitions.Add(testDefinition);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Changes the given steps in place, setting Hidden and the hook keyword, and returns the
        /// same list.
        /// </summary>
        private IEnumerable<CucumberJsonStepResult> GetHookSteps(List<CucumberJsonStepResult> hookSteps, string hook)
        {
            hookSteps.ForEach(hookStep =>
            {
                hookStep.Hidden = true;
                hookStep.Keyword = hook;
            });

            return hookSteps;
        }

        /// <summary>
        /// Returns null rather than an empty array when nothing qualifies, which callers test
        /// before adding; an embedding qualifies with data, a media type and either a known type or
        /// a name.
        /// </summary>
        private TestRunAttachment[] GetAttachmentsFromEmbeddings(CucumberJsonEmbedding[] embeddings, ref int attachmentCounter)
        {
            if (embeddings == null) { return null; }

            var attachmentEmbeddings = embeddings
                .Where(e => !string.IsNullOrEmpty(e.Data) && !string.IsNullOrEmpty(e.MimeType) && (ExtensionsByMimeType.ContainsKey(e.MimeType) || !string.IsNullOrEmpty(e.Name)))
                .ToArray();

            if (!attachmentEmbeddings.Any()) { return null; }

            // A lambda cannot capture a ref parameter, so the counter is copied here and written
            // back only after ToArray has run the lazy Select; writing it back earlier would lose
            // the increments.
            int localAttachmentCounter = attachmentCounter;

            var result = attachmentEmbeddings.Select(e =>
                new
                {
                    e.Data,
                    Extension = ExtensionsByMimeType.ContainsKey(e.MimeType) ? ExtensionsByMimeType[e.MimeType] : "",
                    BaseName = e.MimeType.Split('/')[0].ToLowerInvariant(),
                    Name = e.Name?.Trim(),
                })
                .Select(e =>
                {
                    var attachment =
                        new TestRunAttachment
                        {
                            Base64Content = e.Data,
                        };
                    // Named embeddings keep their trimmed name, with the extension appended unless
                    // already present (for an unknown type the extension is empty, so the name is
                    // kept as is); unnamed ones get the media type's first part plus the next
                    // counter, e.g. image/png with counter 2 gives image3.png.
                    attachment.FileName = !string.IsNullOrEmpty(e.Name) ?
                        (e.Name.EndsWith(e.Extension, StringComparison.InvariantCultureIgnoreCase) ? e.Name : $"{e.Name}.{e.Extension}") :
                        $"{e.BaseName}{++localAttachmentCounter}.{e.Extension}";
                    return attachment;
                })
                .ToArray();

            attachmentCounter = localAttachmentCounter;

            return result;
        }

        /// <summary>
        /// Collects unnamed embeddings with no media type, a text/ type or a /json type, decodes
        /// each through GetEmbeddingText and joins them with new lines; an unnamed image therefore
        /// becomes an attachment only, never output.
        /// </summary>
        private string GetStdOutFromEmbeddings(CucumberJsonEmbedding[] embeddings)
        {
            if (embeddings == null) { return null; }

            var stdOutEmbeddings = embeddings
                .Where(e => !string.IsNullOrEmpty(e.Data) && string.IsNullOrEmpty(e.Name) &&
                    (string.IsNullOrEmpty(e.MimeType)
                        || e.MimeType.StartsWith("text/", StringComparison.InvariantCultureIgnoreCase)
                        || e.MimeType.EndsWith("/json", StringComparison.InvariantCultureIgnoreCase)))
                .ToArray();

            if (!stdOutEmbeddings.Any()) { return null; }

            return string.Join(Environment.NewLine, stdOutEmbeddings.Select(e => this.GetEmbeddingText(e.Data)));
        }

        private string GetEmbeddingText(string data)
        {
            // Only strings of at least 40 characters matching the Base64 pattern are decoded as
            // UTF-8, so short plain words that happen to be valid Base64 stay as written.
            if (data.Length >= 40 && System.Text.RegularExpressions.Regex.IsMatch(data, "^([A-Za-z0-9+/]{4})*([A-Za-z0-9+/]{3}=|[A-Za-z0-9+/]{2}==)?$"))
            {
                return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(data));
            }
            return data;
        }

        private TimeSpan? GetDuration(List<CucumberJsonStepResult> steps)
        {
            // Steps without a result or duration are ignored; if none has one, the duration is
            // null rather than zero.
            long[] durations = steps.Where(s => s.Result?.Duration != null).Select(s => s.Result.Duration.Value).ToArray();
            if (!durations.Any()) { return null; }

            return this.GetDuration(durations.Sum());
        }

        private TimeSpan? GetDuration(long? duration)
        {
            // Durations are in nanoseconds: 1,500,000 divided by 1,000,000 gives 1.5 ms.
            return duration == null ? null : (TimeSpan?)TimeSpan.FromMilliseconds(duration.Value / 1000000.0);
        }

        private string GetErrorMessage(List<CucumberJsonStepResult> steps)
        {
            // Every non-empty trimmed step message, hidden hook steps included, joined with ", ";
            // null when there are none.
            string[] errorMessages = steps.Select(s => s.Result?.ErrorMessage?.Trim()).Where(em => !string.IsNullOrEmpty(em)).ToArray();
            if (!errorMessages.Any()) { return null; }

            return string.Join(", ", errorMessages);
        }

        private string GetScenarioName(string scenarioResultName)
        {
            string name = scenarioResultName.Trim();
            // Case-insensitive, so "Login works (UID:42)" becomes "Login works".
            int uidIndex = name.IndexOf("(uid:", StringComparison.InvariantCultureIgnoreCase);
            if (uidIndex >= 0)
            {
                name = name.Substring(0, uidIndex).Trim();
            }
            return name;
        }

        protected virtual TestOutcome GetTestOutcome(string result, List<TestRunTestStepResult> testRunTestStepResults, IBelroDorTracer tracer)
        {
            TestOutcome? outcome;
            if (!string.IsNullOrWhiteSpace(result))
            {
                string errorMessage = null;
                return this.GetOutcomeInternal(result, tracer, true, ref errorMessage);
            }
            // Takes the smallest non-Unknown step outcome by the enum's numeric order; with no
            // steps or only Unknown ones this is null.
            outcome = testRunTestStepResults?.Where(r => r.Outcome != TestOutcome.Unknown).Select(r => (TestOutcome?)r.Outcome).Min();

            if (outcome != null) { return outcome.Value; }

            if (tracer != null)
            {
                tracer.TraceWarning("Not specified test result, will be treated as 'NotExecuted'", null);
            }

            return TestOutcome.Unknown;
        }

        /// <summary>
        /// Step statuses never trace a warning for unknown values.
        /// </summary>
        private TestOutcome GetStepOutcome(string resultStatus, IBelroDorTracer tracer, ref string errorMessage)
        {
            return this.GetOutcomeInternal(resultStatus, tracer, false, ref errorMessage);
        }

        private TestOutcome GetOutcomeInternal(string result, IBelroDorTracer tracer, bool warnIfUnknown, ref string errorMessage)
        {
            // Statuses compare case-insensitively; a null status falls to the default branch.
            switch (result?.ToLowerInvariant())
            {
                case "passed": return TestOutcome.Passed;
                case "failed": return TestOutcome.Failed;
                // Undefined and pending steps count as failures; the default message is set only
                // when the step gave none.
                case "undefined":
                    if (errorMessage == null) { errorMessage = "Undefined: No matching step definition found for the step."; }
                    return TestOutcome.Failed;
                case "pending":
                    if (errorMessage == null) { errorMessage = "Pending: The step definition is not implemented."; }
                    return TestOutcome.Failed;
                // Skipped maps to NotExecuted; any other value, null included, gives Unknown,
                // traced only for scenario results when a tracer exists.
                case "skipped": return TestOutcome.NotExecuted;
                default:
                    if (warnIfUnknown && tracer != null)
                    {
                        tracer.TraceWarning($"Unknown outcome in result file: '{result}', will be treated as 'NotExecuted'", null);
                    }
                    return TestOutcome.Unknown;
            }
        }

        public CucumberJsonFeatureResult[] Deserialize(string jsonString)
        {
            // Camel-case names map JSON keys such as elements, steps and embeddings onto the
            // properties, and ignored null JSON values leave the defaults of the nested classes in
            // place.
            return JsonConvert.DeserializeObject<CucumberJsonFeatureResult[]>(jsonString, GetJsonSerializerSettings(true));
        }

        public static JsonSerializerSettings GetJsonSerializerSettings(bool indented)
        {
            // The indented flag affects only serialized output; dictionary keys are left
            // unconverted by the camel-case resolver.
            return new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver
                {
                    NamingStrategy =
                    {
                        ProcessDictionaryKeys = false,
                    },
                },
                Converters = new List<JsonConverter>
                {
                    new Newtonsoft.Json.Converters.StringEnumConverter
                    {
                        NamingStrategy = new CamelCaseNamingStrategy(),
                    },
                },
                Formatting = indented ? Formatting.Indented : Formatting.None,
                NullValueHandling = NullValueHandling.Ignore,
            };
        }

        /// <summary>
        /// Elements holds backgrounds and scenarios in file order, which the background handling
        /// relies on.
        /// </summary>
        public class CucumberJsonFeatureResult
        {
            public string Name { get; set; }

            public List<CucumberJsonScenarioResult> Elements { get; set; } = new List<CucumberJsonScenarioResult>();
        }

        public class CucumberJsonScenarioResult
        {
            public string Name { get; set; }

            public string Type { get; set; }

            /// <summary>
            /// Optional overall scenario status; when empty, GetTestOutcome falls back to step
            /// outcomes.
            /// </summary>
            public string Result { get; set; }

            public int? Line { get; set; }

            public List<CucumberJsonStepResult> Steps { get; set; } = new List<CucumberJsonStepResult>();

            public List<CucumberJsonStepResult> Before { get; set; } = new List<CucumberJsonStepResult>();

            public List<CucumberJsonStepResult> After { get; set; } = new List<CucumberJsonStepResult>();
        }

        public class CucumberJsonStepResult
        {
            public string Keyword { get; set; }

            /// <summary>
            /// May come from the JSON or be set by GetHookSteps.
            /// </summary>
            public bool Hidden { get; set; }

            public CucumberJsonEmbedding[] Embeddings { get; set; }

            /// <summary>
            /// Defaults to an empty details object, so a step whose JSON has no result yields a
            /// null status and duration.
            /// </summary>
            public CucumberJsonResultDetails Result { get; set; } = new CucumberJsonResultDetails();
        }

        public class CucumberJsonResultDetails
        {
            public string Status { get; set; }

            [JsonProperty("error_message")]
            public string ErrorMessage { get; set; }

            /// <summary>
            /// Nanoseconds, converted by GetDuration.
            /// </summary>
            public long? Duration { get; set; }
        }

        /// <summary>
        /// Embedded data, plain text or Base64, routed by its media type and name to attachments or
        /// standard output.
        /// </summary>
        public class CucumberJsonEmbedding
        {
            public string Data { get; set; }

            [JsonProperty("mime_type")]
            public string MimeType { get; set; }

            public string Name { get; set; }
        }
    }
}
