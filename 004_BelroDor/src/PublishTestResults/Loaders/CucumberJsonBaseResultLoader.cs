/*
 * Reads a Cucumber-style JSON result file into a LocalTestRun, with one test result per scenario
 * element and the feature name as its class name. LoadTestResult deserializes the file through
 * Deserialize. For each scenario it builds one ordered step list: background steps, before hooks,
 * its own steps, then after hooks. From that list it derives the scenario's error message and
 * total duration, and turns each visible step into a step result, while hook steps only pass their
 * attachments to the scenario. Embeddings split into standard-output text or file attachments, and
 * one attachment counter runs across the whole file. Subclasses supply the framework id and format
 * check, and may override outcome mapping, duration units and base64 detection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using BelroDor.Tracing;

namespace BelroDor.PublishTestResults.Loaders
{
    public abstract class CucumberJsonBaseResultLoader : ITestResultLoader
    {
        /// <summary>
        /// Copied onto every LocalTestRun this loader returns.
        /// </summary>
        protected abstract string TestFrameworkIdentifier { get; }
        public abstract string ServiceDescription { get; }

        public abstract bool CanProcess(TestResultLoaderProviderArgs args);

        public LocalTestRun LoadTestResult(TestResultLoaderProviderArgs args)
        {
            string jsonString = args.CommandContext.FileSystem.File.ReadAllText(args.TestResultFilePath);
            var featureResults = Deserialize(jsonString);

            // Shared by every step of every scenario in the file, so the numbers in generated
            // attachment names keep rising across the whole run instead of restarting per step.
            int attachmentCounter = 0;
            var result = new LocalTestRun { TestFrameworkIdentifier = TestFrameworkIdentifier };

            foreach (var featureResult in featureResults)
            {
                // Reset for each feature. A background element stores its steps here; they are put
                // in front of the next non-background element's steps and then cleared.
                List<CucumberJsonStepResult> beforeStepsStack = null;
                foreach (CucumberJsonScenarioResult scenarioResult in featureResult.Elements)
                {
                    if (scenarioResult.Type == "background")
                    {
                        beforeStepsStack = scenarioResult.Steps;
                        continue;
                    }

                    // A null step list becomes empty so the concatenations below always work on a
                    // list.
                    List<CucumberJsonStepResult> stepsResult = scenarioResult.Steps ?? new();
                    if (beforeStepsStack != null)
                    {
                        stepsResult = beforeStepsStack.Concat(stepsResult).ToList();
                        beforeStepsStack = null;
                    }

                    // Before-hook steps go in front and after-hook steps at the end. GetHookSteps
                    // marks them hidden with keyword before or after, which the step loop below
                    // uses to route them.
                    if (scenarioResult.Before != null)
                    {
                        stepsResult = GetHookSteps(scenarioResult.Before, "before").Concat(stepsResult).ToList();
                    }

                    if (scenarioResult.After != null)
                    {
                        stepsResult = stepsResult.Concat(GetHookSteps(scenarioResult.After, "after")).ToList();
                    }

                    // Error message and duration come from the full list, hooks included, so a
                    // failing hook's message and time count toward the scenario.
                    var testResult = new LocalTestResult
                    {
                        ErrorMessage = GetErrorMessage(stepsResult),
                        Duration = GetDuration(stepsResult),
                        Name = scenarioResult.Name,
                    };

                    if (scenarioResult.Line.HasValue)
                    {
                        testResult.AddProperty("scenario-line", scenarioResult.Line.Value);
                    }

                    if (stepsResult.Any())
                    {
                        foreach (CucumberJsonStepResult stepResult in stepsResult)
                        {
                            var stepAttachments = GetAttachmentsFromEmbeddings(stepResult.Embeddings, ref attachmentCounter);
                            // Hidden steps and steps keyed before or after, in any case, get no
                            // step result of their own.
                            if (stepResult.Hidden || "before".Equals(stepResult.Keyword, StringComparison.CurrentCultureIgnoreCase) || "after".Equals(stepResult.Keyword, StringComparison.CurrentCultureIgnoreCase))
                            {
                                // hooks - attachment is at the scenario level
                                if (stepAttachments != null)
                                {
                                    testResult.Attachments.AddRange(stepAttachments);
                                }
                                continue;
                            }

                            string stepErrorMessage = stepResult.Result?.ErrorMessage?.Trim();
                            // The step's own trimmed error message wins; only when it is null does
                            // an undefined or pending status fill in a stock message.
                            TestOutcome stepStatus = GetStepOutcome(stepResult.Result?.Status, args.Tracer, ref stepErrorMessage);

                            var testStepResult = new TestRunTestStepResult
                            {
                                Outcome = stepStatus,
                                Duration = GetDuration(stepResult.Result?.Duration),
                                ErrorMessage = stepErrorMessage,
                                StdOut = GetStdOutFromEmbeddings(stepResult.Embeddings),
                                Attachments = stepAttachments != null ? stepAttachments.ToList() : null
                            };
                            testResult.StepResults.Add(testStepResult);
                        }
                    }

                    // Computed only after all step results exist, because it falls back to them
                    // when the scenario carries no result string.
                    testResult.Outcome = GetTestOutcome(scenarioResult.Result, testResult.StepResults, args.Tracer);

                    // Built from the step results gathered above, so it must run after the loop.
                    testResult.StdOut = testResult.GetStdOutFromStepResults();

                    // Name keeps the raw scenario name, while TestName drops any "(uid:" suffix.
                    testResult.TestName = GetScenarioName(scenarioResult.Name);
                    testResult.ClassName = featureResult.Name;

                    result.TestResults.Add(testResult);
                }
            }

            return result;
        }

        private IEnumerable<CucumberJsonStepResult> GetHookSteps(List<CucumberJsonStepResult> hookSteps, string hook)
        {
            // Changes the deserialized hook objects in place rather than copies.
            hookSteps.ForEach(hookStep => { hookStep.Hidden = true; hookStep.Keyword = hook; });
            return hookSteps;
        }

        private bool IsStdOut(CucumberJsonEmbedding embedding)
        {
            return string.IsNullOrEmpty(embedding.Name) && (string.IsNullOrEmpty(embedding.MimeType) || ExtensionsByMimeType.IsText(embedding.MimeType));
        }

        private TestRunAttachment[] GetAttachmentsFromEmbeddings(CucumberJsonEmbedding[] embeddings, ref int attachmentCounter)
        {
            if (embeddings == null)
            {
                return null;
            }

            // Embeddings without data are dropped here and in GetStdOutFromEmbeddings, so each
            // embedding lands in at most one of the two.
            var attachmentEmbeddings = embeddings.Where(e => !string.IsNullOrEmpty(e.Data) && !IsStdOut(e)).ToArray();
            if (!attachmentEmbeddings.Any())
            {
                return null;
            }

            // This is a local attachmentCounter copy because LINQ methods can not interact with ref/out/in parameters

            int localAttachmentCounter = attachmentCounter;

            // Named embeddings keep their trimmed name; unnamed ones get a generated name, e.g.
            // image/png with the counter at 0 gives image1.png and leaves the counter at 1.
            TestRunAttachment[] attachments = attachmentEmbeddings.Select(
                e =>
                    new TestRunAttachment
                    {
                        Base64Content = e.Data,
                        FileName = !string.IsNullOrEmpty(e.Name)
                            ? e.Name.Trim()
                            : ExtensionsByMimeType.GetFileNameFromMimeType(e.MimeType, ref localAttachmentCounter),
                    })
                .ToArray();

            // ToArray has already run the lambda for every element, so the copy holds the final
            // count when written back.
            attachmentCounter = localAttachmentCounter;

            return attachments;
        }

        private string GetStdOutFromEmbeddings(CucumberJsonEmbedding[] embeddings)
        {
            if (embeddings == null)
            {
                return null;
            }

            // Uses the same test as IsStdOut, inlined. Each text is decoded if it is base64, the
            // texts are joined with newlines, and the result is null when none qualify.
            var stdOutEmbeddings = embeddings.Where(e => !string.IsNullOrEmpty(e.Data) && string.IsNullOrEmpty(e.Name) && (string.IsNullOrEmpty(e.MimeType) || e.MimeType.StartsWith("text/", StringComparison.InvariantCultureIgnoreCase))).ToArray();
            if (!stdOutEmbeddings.Any())
            {
                return null;
            }

            return string.Join(Environment.NewLine, stdOutEmbeddings.Select(e => GetEmbeddingText(e.Data, e.MimeType)));
        }

        private string GetEmbeddingText(string data, string mimeType)
        {
            if (IsBase64TextEmbedding(data, mimeType))
            {
                byte[] bytes = Convert.FromBase64String(data);
                return Encoding.UTF8.GetString(bytes);
            }

            return data;
        }

        /// <summary>
        /// True when the text is at least 12 characters long or ends with '=', and holds only
        /// base64 characters in full 4-character groups with optional = or == padding. For example,
        /// 'hello' (5 characters, no '=') stays plain text. Virtual so a subclass can change the
        /// detection.
        /// </summary>
        protected virtual bool IsBase64TextEmbedding(string data, string mimeType)
        {
            // We try to detect non-text content from text mime type
            // there is a small chance to run into false positives with the regexp below
            return (data.Length >= 12 || data.EndsWith("=")) && Regex.IsMatch(data, @"^([A-Za-z0-9+/]{4})*([A-Za-z0-9+/]{3}=|[A-Za-z0-9+/]{2}==)?$");
        }

        private TimeSpan? GetDuration(List<CucumberJsonStepResult> steps)
        {
            // Sums only steps that report a duration, e.g. 1,000,000,000 and 500,000,000 ns add up
            // to 1.5 seconds after the overload converts them. Returns null, not zero, when no
            // step has a duration.
            double[] durations = steps.Where(s => s.Result?.Duration != null).Select(s => s.Result.Duration.Value).ToArray();
            if (!durations.Any())
            {
                return null;
            }

            var totalDuration = durations.Sum();
            return GetDuration(totalDuration);
        }

        protected virtual TimeSpan? GetDuration(double? duration)
        {
            // cucumber duration unit is nanoseconds
            if (!duration.HasValue)
            {
                return null;
            }

            // Dividing by one million gives milliseconds, so 2,500,000 becomes 2.5 ms.
            return TimeSpan.FromMilliseconds(duration.Value / 1_000_000);
        }

        private string GetErrorMessage(List<CucumberJsonStepResult> steps)
        {
            // Trims each message, drops empty ones and joins the rest with ", ", e.g. "a" and "b"
            // give "a, b"; returns null when nothing remains.
            string[] stepErrorMessages = steps.Select(s => s.Result?.ErrorMessage?.Trim()).Where(em => !string.IsNullOrEmpty(em)).ToArray();
            if (!stepErrorMessages.Any())
            {
                return null;
            }

            return string.Join(", ", stepErrorMessages);
        }

        private string GetScenarioName(string scenarioResultName)
        {
            string name = scenarioResultName?.Trim() ?? "";

            // remove results file id from current test name
            int pos = name.IndexOf("(uid:", StringComparison.InvariantCultureIgnoreCase);
            // A null name becomes empty. "Login (uid:42)" is cut at the first "(uid:" (any case)
            // and trimmed to "Login".
            if (pos >= 0)
            {
                name = name.Substring(0, pos).Trim();
            }

            return name;
        }

        protected virtual TestOutcome GetTestOutcome(string result, List<TestRunTestStepResult> testRunTestStepResults, Tracing.IBelroDorTracer tracer)
        {

            // scenario result value is prioritized
            if (!string.IsNullOrWhiteSpace(result))
            {
                // A result string that maps to no outcome is warned about and returns Unknown
                // here, without falling back to the steps.
                string resultErrorMessage = null;
                return GetOutcomeInternal(result, tracer, true, ref resultErrorMessage);
            }


            // take the worst step outcome if there is some and is different from 'Unknown'
            var testStepResults = testRunTestStepResults?.Where(r => r.Outcome != TestOutcome.Unknown).Select(r => r.Outcome)
                .ToArray();
            // Min picks the lowest enum value among known step outcomes, which this code treats as
            // the worst; with no known step outcome the value stays Unknown.
            TestOutcome worstOutcome = testStepResults?.Any() == true ? testStepResults.Min() : TestOutcome.Unknown; 
            if (worstOutcome != TestOutcome.Unknown)
            {
                return worstOutcome;
            }

            // Reached when neither the scenario result nor any step gives a known outcome.
            tracer.TraceWarning(WarningCode.LoaderUnknownCucumberJsonOutcome,
                "Not specified test result, will be treated as 'NotExecuted'");

            return TestOutcome.Unknown;
        }

        private TestOutcome GetStepOutcome(string resultStatus, Tracing.IBelroDorTracer tracer, ref string errorMessage)
        {
            // Steps pass warnIfUnknown false, so missing or unrecognised step statuses become
            // Unknown without a warning.
            return GetOutcomeInternal(resultStatus, tracer, false, ref errorMessage);
        }

        protected virtual TestOutcome? GetOutcomeFromResult(string result, out string resultErrorMessage)
        {
            resultErrorMessage = null;
            // Matching is case-insensitive through ToLowerInvariant. Null or unlisted values
            // return null so the caller decides; undefined and pending count as Failed with a
            // stock message.
            switch (result?.ToLowerInvariant())
            {
                case "passed":
                    return TestOutcome.Passed;
                case "failed":
                    return TestOutcome.Failed;
                case "undefined":
                    resultErrorMessage = "Undefined: No matching step definition found for the step.";
                    return TestOutcome.Failed;
                case "pending":
                    resultErrorMessage = "Pending: The step definition is not implemented.";
                    return TestOutcome.Failed;
                case "skipped":
                    return TestOutcome.NotExecuted;
            }

            return null;
        }

        private TestOutcome GetOutcomeInternal(string result, Tracing.IBelroDorTracer tracer, bool warnIfUnknown, ref string errorMessage)
        {
            TestOutcome? testOutcome = GetOutcomeFromResult(result, out string resultErrorMessage);
            if (testOutcome != null)
            {
                // The stock message is used only if the caller had none, so a message taken from
                // the file is never replaced.
                if (resultErrorMessage != null && errorMessage == null)
                {
                    errorMessage = resultErrorMessage;
                }

                return testOutcome.Value;
            }

            if (warnIfUnknown)
            {
                tracer.TraceWarning(WarningCode.LoaderUnknownCucumberJsonOutcome,
                "Unknown outcome in result file: '" + result + "', will be treated as 'NotExecuted'");
            }

            return TestOutcome.Unknown;
        }

        public CucumberJsonFeatureResult[] Deserialize(string jsonString)
        {
            // A JSON null document yields an empty array instead of null, so LoadTestResult can
            // iterate without a check.
            return JsonConvert.DeserializeObject<CucumberJsonFeatureResult[]>(jsonString, GetJsonSerializerSettings(indented: true)) ?? Array.Empty<CucumberJsonFeatureResult>();
        }

        public static JsonSerializerSettings GetJsonSerializerSettings(bool indented)
        {
            // Property names are camel-cased but dictionary keys keep their case, enums are
            // camel-case strings, and null values are ignored.
            return new JsonSerializerSettings
            {
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver
                {
                    NamingStrategy = { ProcessDictionaryKeys = false }
                },

                Converters = new List<JsonConverter> { new StringEnumConverter { NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy() } },

                Formatting = indented ? Formatting.Indented : Formatting.None,
                NullValueHandling = NullValueHandling.Ignore
            };
        }

        /// <summary>
        /// Read-only converter for error_message. A scalar gives its text, or an empty string if
        /// its value is null. An array gives its scalar items joined by newlines, dropping nested
        /// objects or arrays. Any other token gives null.
        /// </summary>
        private class ErrorMessageConverter : JsonConverter<string>
        {
            public override bool CanWrite => false;

            public override void WriteJson(JsonWriter writer, string value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }

            public override string ReadJson(JsonReader reader, Type objectType, string existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                var jToken = JToken.Load(reader);
                if (jToken is JValue jValue)
                {
                    return jValue.Value?.ToString() ?? string.Empty;
                }

                if (jToken is JArray jArray)
                {
                    return string.Join(Environment.NewLine, jArray.OfType<JValue>().Select(jv => jv.Value?.ToString() ?? string.Empty));
                }

                return null;
            }
        }

        public class CucumberJsonFeatureResult
        {
            public string Name { get; set; }
            public List<CucumberJsonScenarioResult> Elements { get; set; } = new();
        }

        public class CucumberJsonScenarioResult
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public string Result { get; set; } // Cucumber
            /// <summary>
            /// The result and status JSON keys both write the same field, so whichever is read last
            /// wins.
            /// </summary>
            public string Status { get => Result; set => Result = value; } // Hiptest compatibility
            public int? Line { get; set; }
            public List<CucumberJsonStepResult> Steps { get; set; } = new();

            /// <summary>
            /// These default to empty lists, which LoadTestResult still merges as hook lists with
            /// zero steps.
            /// </summary>
            public List<CucumberJsonStepResult> Before { get; set; } = new();
            public List<CucumberJsonStepResult> After { get; set; } = new();
        }

        public class CucumberJsonStepResult
        {
            public string Keyword { get; set; }
            public bool Hidden { get; set; }
            /// <summary>
            /// Defaults to an empty details object, so Result is non-null unless the JSON sets it
            /// otherwise.
            /// </summary>
            public CucumberJsonResultDetails Result { get; set; } = new();
            public CucumberJsonEmbedding[] Embeddings { get; set; }
        }

        public class CucumberJsonResultDetails
        {
            public string Status { get; set; }

            /// <summary>
            /// Accepts either a string or an array of strings, through ErrorMessageConverter.
            /// </summary>
            [JsonProperty("error_message"), JsonConverter(typeof(ErrorMessageConverter))]
            public string ErrorMessage { get; set; }
            // in Nanoseconds in the case of Cucumber
            public double? Duration { get; set; }
        }

        /// <summary>
        /// Data is text or base64; IsBase64TextEmbedding tells them apart when the embedding is
        /// used as output.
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
