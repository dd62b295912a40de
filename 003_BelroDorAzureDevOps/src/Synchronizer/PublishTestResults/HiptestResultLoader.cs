/*
 * Reads a JSON result file into a LocalTestRun, turning every scenario of every feature into one
 * test definition that holds a single result. Deserialize parses the text with the shared
 * serializer settings into the nested feature, scenario and step classes below. LoadTestResult
 * then reduces each scenario through the Get helpers into an outcome, error text, duration and
 * trimmed name. The feature name is stored as the class name, which the Hiptest matcher later
 * compares by plain equality.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults
{
    public class HiptestResultLoader : ITestResultLoader
    {
        private readonly BelroDorTracer _tracer;

        public string Name => "Hiptest JSON result";

        public HiptestResultLoader(BelroDorTracer tracer)
        {
            _tracer = tracer;
        }

        public LocalTestRun LoadTestResult(string jsonFilePath)
        {
            var jsonString = File.ReadAllText(jsonFilePath);
            var results = Deserialize(jsonString);
            var localTestRun = new LocalTestRun();
            foreach (var featureResult in results)
            {
                foreach (var scenarioResult in featureResult.Elements)
                {
                    // A fresh execution id per scenario is copied into the definition's
                    // PrimaryExecutionId, tying the definition to the result added to it.
                    var testRunResult = new TestRunUnitTestResult
                    {
                        ExecutionId = Guid.NewGuid().ToString("N"),
                        Outcome = GetOutcome(scenarioResult.Result),
                        ErrorMessage = GetErrorMessage(scenarioResult.Steps),
                        Duration = GetDuration(scenarioResult.Steps)
                    };
                    // The adapter type name contains 'hiptest', which is what leads
                    // TestResultMatcher to choose the Hiptest matcher for runs loaded here.
                    var testDefinition = new TestRunUnitTestDefinition
                    {
                        AdapterTypeName = "executor://hiptest/",
                        PrimaryExecutionId = testRunResult.ExecutionId,
                        ClassName = featureResult.Name,
                        Name = GetScenarioName(scenarioResult.Name)
                    };
                    testDefinition.Results.Add(testRunResult);

                    localTestRun.TestDefinitions.Add(testDefinition);
                }
            }

            return localTestRun;
        }

        private TimeSpan? GetDuration(List<HiptestStepResult> steps)
        {
            // Only steps that report a duration count. Each value is divided by 1000 and the sum
            // is read as milliseconds, so steps of 1500 and 2500 give 4 ms. With no timed steps
            // the duration stays null rather than zero.
            var durations = steps.Where(s => s.Result.Duration.HasValue).Select(s => s.Result.Duration.Value / (double)1000).ToArray();
            if (!durations.Any()) return null;

            return TimeSpan.FromMilliseconds(durations.Sum());
        }

        private string GetErrorMessage(List<HiptestStepResult> steps)
        {
            // Messages that are blank after trimming are dropped and the rest are joined with
            // commas, so 'timeout' and ' bad value ' become 'timeout, bad value'. The result is
            // null when nothing remains.
            var errorMessages = steps.Select(s => s.Result.ErrorMessage?.Trim()).Where(em => !string.IsNullOrEmpty(em)).ToArray();
            if (!errorMessages.Any()) return null;

            return string.Join(", ", errorMessages);
        }

        private string GetScenarioName(string scenarioResultName)
        {
            var scenarioResultNameTrimmed = scenarioResultName.Trim();
            // Cuts the name at the first '(uid:' marker, ignoring case, and trims again, so 'Login
            // works (UID:42)' becomes 'Login works'. Names without the marker are only trimmed.
            var idx = scenarioResultNameTrimmed.IndexOf("(uid:", StringComparison.InvariantCultureIgnoreCase);
            if (idx >= 0)
                scenarioResultNameTrimmed = scenarioResultNameTrimmed.Substring(0, idx).Trim();
            return scenarioResultNameTrimmed;
        }

        private TestOutcome GetOutcome(string result)
        {
            // Compared in lower case, so 'PASSED' and 'passed' both match. A null result falls to
            // the default branch, which traces a warning and yields Unknown.
            switch (result?.ToLowerInvariant())
            {
                case "passed": return TestOutcome.Passed;
                case "failed": return TestOutcome.Failed;
                default:
                    _tracer?.TraceWarning($"Unknown outcome: '{result}', will be treated as 'NotExecuted'");
                    return TestOutcome.Unknown;
            }
        }

        #region Deserialize
        public HiptestFeatureResult[] Deserialize(string jsonString)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<HiptestFeatureResult[]>(jsonString, GetJsonSerializerSettings());
        }

        /// <summary>
        /// Camel-case property names let lowercase JSON keys bind to the Pascal-case properties,
        /// dictionary keys keep their spelling, and enums are written as camel-case strings.
        /// Ignoring null values leaves a property at its initialiser when the input holds an
        /// explicit null. The indented flag only affects writing.
        /// </summary>
        public static JsonSerializerSettings GetJsonSerializerSettings(bool indented = true)
        {
            var serializerSettings = new JsonSerializerSettings();
            serializerSettings.ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver
            {
                NamingStrategy =
                {
                    ProcessDictionaryKeys = false
                }
            };
            serializerSettings.Converters = new List<JsonConverter>
            {
                new Newtonsoft.Json.Converters.StringEnumConverter
                {
                    NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy()
                }
            };
            serializerSettings.Formatting = indented ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None;
            serializerSettings.NullValueHandling = NullValueHandling.Ignore;
            return serializerSettings;
        }
        #endregion

        #region Classes
        public class HiptestFeatureResult
        {
            public string Name { get; set; }
            /// <summary>
            /// Elements, like Steps and Result below, starts out non-null, so a missing or null key
            /// still loops zero times instead of failing.
            /// </summary>
            public List<HiptestScenarioResult> Elements { get; set; } = new List<HiptestScenarioResult>();
        }

        public class HiptestScenarioResult
        {
            public string Name { get; set; }
            public string Result { get; set; }
            public List<HiptestStepResult> Steps { get; set; } = new List<HiptestStepResult>();
        }

        public class HiptestStepResult
        {
            public HiptestResultDetails Result { get; set; } = new HiptestResultDetails();
        }

        public class HiptestResultDetails
        {
            public string Status { get; set; }
            /// <summary>
            /// Mapped by explicit name because the camel-case resolver alone would look for
            /// errorMessage.
            /// </summary>
            [JsonProperty("error_message")]
            public string ErrorMessage { get; set; }
            public int? Duration { get; set; }
        }
        #endregion
    }
}
