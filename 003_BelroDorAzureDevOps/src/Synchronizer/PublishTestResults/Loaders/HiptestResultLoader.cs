/*
 * Turns a Hiptest JSON result file, an array of features that each hold scenarios and their steps,
 * into a LocalTestRun. LoadTestResult reads the whole file and Deserialize parses it with the
 * camel-case settings. Each scenario then becomes one test definition holding exactly one result,
 * with the feature name as its class name. The private helpers take the outcome from the
 * scenario's result string and the error text and duration from its steps.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Loaders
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
            var jsonContent = File.ReadAllText(jsonFilePath);
            var testResult = Deserialize(jsonContent);

            var result = new LocalTestRun();
            foreach (var hiptestFeatureResult in testResult)
            {
                foreach (var hiptestScenarioResult in hiptestFeatureResult.Elements)
                {
                    var testResultName = hiptestScenarioResult.Name;
                    // One fresh id, 32 hex digits with no hyphens, is both the result's
                    // ExecutionId and the definition's PrimaryExecutionId, so visitors treat this
                    // result as the primary one.
                    var testResultExecutionId = Guid.NewGuid().ToString("N");
                    var testResultOutcome = GetOutcome(hiptestScenarioResult.Result);
                    var testResultErrorMessage = GetErrorMessage(hiptestScenarioResult.Steps);
                    var testResultDuration = GetDuration(hiptestScenarioResult.Steps);
                    var testRunUnitTestResult = new TestRunUnitTestResult
                    {
                        ExecutionId = testResultExecutionId,
                        Outcome = testResultOutcome,
                        ErrorMessage = testResultErrorMessage,
                        Duration = testResultDuration,
                        Name = testResultName
                    };

                    var testDefinitionClassName = hiptestFeatureResult.Name;
                    // The result keeps the raw scenario name, while the definition name has any
                    // uid marker cut off.
                    var testDefinitionName = GetScenarioName(testResultName);
                    var testRunUnitTestDefinition = new TestRunUnitTestDefinition
                    {
                        AdapterTypeName = "executor://hiptest/",
                        PrimaryExecutionId = testResultExecutionId,
                        ClassName = testDefinitionClassName,
                        Name = testDefinitionName
                    };
                    testRunUnitTestDefinition.Results.Add(testRunUnitTestResult);

                    result.TestDefinitions.Add(testRunUnitTestDefinition);
                }
            }

            return result;
        }

        /// <summary>
        /// Only steps that report a duration are summed, and with none the duration is null rather
        /// than zero. Each value is divided by 1000 and read as milliseconds: steps of 1500000 and
        /// 500000 give 1500 + 500 = 2000 ms, two seconds.
        /// </summary>
        private TimeSpan? GetDuration(List<HiptestStepResult> steps)
        {
            var durations = steps.Where(s => s.Result.Duration.HasValue)
                .Select(s => s.Result.Duration.Value / 1000d).ToArray();
            if (!durations.Any())
                return null;

            return TimeSpan.FromMilliseconds(durations.Sum());
        }

        /// <summary>
        /// Trims each step's error text, drops null and blank ones and joins the rest with a comma
        /// and a space; with none left the result is null.
        /// </summary>
        private string GetErrorMessage(List<HiptestStepResult> steps)
        {
            var errorMessages = steps.Select(s => s.Result.ErrorMessage?.Trim()).Where(em => !string.IsNullOrEmpty(em)).ToArray();
            if (!errorMessages.Any())
                return null;
            return string.Join(", ", errorMessages);
        }

        /// <summary>
        /// Cuts at the first '(uid:' found case-insensitively and trims, so 'Login works (uid:abc)'
        /// becomes 'Login works'; names without the marker are only trimmed.
        /// </summary>
        private string GetScenarioName(string scenarioResultName)
        {
            var result = scenarioResultName.Trim();
            var uidIndex = result.IndexOf("(uid:", System.StringComparison.InvariantCultureIgnoreCase);
            if (uidIndex >= 0)
                result = result.Substring(0, uidIndex).Trim();
            return result;
        }

        /// <summary>
        /// Matching ignores case, so 'PASSED' gives Passed; any other value, null included, is
        /// traced as a warning and gives Unknown.
        /// </summary>
        private TestOutcome GetOutcome(string result)
        {
            switch (result?.ToLowerInvariant())
            {
                case "passed":
                    return TestOutcome.Passed;
                case "failed":
                    return TestOutcome.Failed;
                default:
                    _tracer?.TraceWarning($"Unknown outcome in result file: '{result}', will be treated as 'NotExecuted'");
                    return TestOutcome.Unknown;
            }
        }

        /// <summary>
        /// With the camel-case resolver, Elements reads the 'elements' key; lists start empty so a
        /// missing key leaves nothing to loop over.
        /// </summary>
        public class HiptestFeatureResult
        {
            public string Name { get; set; }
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
            /// This key is snake case in the JSON, so it is named explicitly instead of through the
            /// camel-case resolver.
            /// </summary>
            [JsonProperty("error_message")]
            public string ErrorMessage { get; set; }

            public int? Duration { get; set; }
        }

        public HiptestFeatureResult[] Deserialize(string jsonString)
        {
            return JsonConvert.DeserializeObject<HiptestFeatureResult[]>(jsonString, GetJsonSerializerSettings(true));
        }

        /// <summary>
        /// Dictionary keys keep their case, enums are written and read as camel-case strings and
        /// null values are skipped; the indented flag only changes output formatting.
        /// </summary>
        public static JsonSerializerSettings GetJsonSerializerSettings(bool indented)
        {
            var settings = new JsonSerializerSettings();
            var camelCasePropertyNamesContractResolver = new CamelCasePropertyNamesContractResolver();
            camelCasePropertyNamesContractResolver.NamingStrategy.ProcessDictionaryKeys = false;
            settings.ContractResolver = camelCasePropertyNamesContractResolver;
            settings.Converters = new List<JsonConverter>() { new StringEnumConverter { NamingStrategy = new CamelCaseNamingStrategy() } };
            settings.Formatting = indented ? Formatting.Indented : Formatting.None;
            settings.NullValueHandling = NullValueHandling.Ignore;
            return settings;
        }
    }
}
