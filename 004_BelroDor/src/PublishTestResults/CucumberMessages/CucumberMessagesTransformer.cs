/*
 * Reads the whole message stream first, filing pickles, test cases, finishes, step finishes,
 * attachments and feature names by id. It builds results only afterwards, so lookups don't depend
 * on message order. The second pass walks the started test cases in stream order and joins each
 * one to its pickle, finish, step results and attachments. ReadEnvelopes supplies the envelopes
 * lazily, one per NDJSON line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cucumber.Messages;
using Io.Cucumber.Messages.Types;
using BelroDor.PublishTestResults.Matchers;

namespace BelroDor.PublishTestResults.CucumberMessages
{
    /// <summary>
    /// Turns a Cucumber Messages NDJSON stream into a local test run: one result per started test
    /// case (pickle), named after the scenario, with the feature name as class name, a step result
    /// for each pickle step and the attachments of the test case. Invalid content raises
    /// <see cref="InvalidOperationException"/>.
    /// </summary>
    public class CucumberMessagesTransformer
    {
        /// <summary>
        /// Shared by every deserialization; camel case with case-insensitive matching lets the
        /// message property names bind to the type's properties.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            Converters = { new EnumConverterFactory() }
        };

        private class EnumConverterFactory : JsonConverterFactory
        {
            public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum;

            /// <summary>
            /// Builds one CucumberMessageEnumConverter per enum type by reflection; nonPublic
            /// allows a constructor that is not public.
            /// </summary>
            public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
                (JsonConverter)Activator.CreateInstance(typeof(CucumberMessageEnumConverter<>).MakeGenericType(typeToConvert), nonPublic: true);
        }

        public LocalTestRun ToLocalTestRun(Stream stream, string runName)
        {
            var featureNames = new Dictionary<string, string>();
            var pickles = new Dictionary<string, Pickle>();
            var testCases = new Dictionary<string, TestCase>();
            var startedTestCases = new List<TestCaseStarted>();
            var finishedTestCases = new Dictionary<string, TestCaseFinished>();
            // Keyed by test case start and step, so each retry of a test case keeps its own step
            // results; a repeated key overwrites the earlier message.
            var finishedSteps = new Dictionary<(string, string), TestStepFinished>();
            var attachments = new List<Attachment>();
            var localTestRun = new LocalTestRun { Name = runName, TestFrameworkIdentifier = CucumberMessagesTestResultMatcher.TestFrameworkIdentifier };

            foreach (var envelope in ReadEnvelopes(stream))
            {
                // A document without a URI is filed under the empty key, the same key that a
                // pickle without a URI looks up below.
                if (envelope.GherkinDocument?.Feature != null)
                    featureNames[envelope.GherkinDocument.Uri ?? ""] = envelope.GherkinDocument.Feature.Name;
                if (envelope.Pickle != null)
                    pickles[envelope.Pickle.Id] = envelope.Pickle;
                if (envelope.TestCase != null)
                    testCases[envelope.TestCase.Id] = envelope.TestCase;
                if (envelope.TestCaseStarted != null)
                    startedTestCases.Add(envelope.TestCaseStarted);
                if (envelope.TestCaseFinished != null)
                    finishedTestCases[envelope.TestCaseFinished.TestCaseStartedId] = envelope.TestCaseFinished;
                if (envelope.TestStepFinished != null)
                    finishedSteps[(envelope.TestStepFinished.TestCaseStartedId, envelope.TestStepFinished.TestStepId)] = envelope.TestStepFinished;
                // Only attachments tied to a started test case are kept.
                if (envelope.Attachment?.TestCaseStartedId != null)
                    attachments.Add(envelope.Attachment);
                // If several run start or finish messages appear, the last one read wins.
                if (envelope.TestRunStarted?.Timestamp != null)
                    localTestRun.StartTime = envelope.TestRunStarted.Timestamp.ToDateTimeOffset();
                if (envelope.TestRunFinished?.Timestamp != null)
                    localTestRun.FinishTime = envelope.TestRunFinished.Timestamp.ToDateTimeOffset();
            }

            foreach (var testCaseStarted in startedTestCases)
            {
                // A started test case whose test case or pickle was never read fails the whole
                // run.
                if (!testCases.TryGetValue(testCaseStarted.TestCaseId, out var testCase) || !pickles.TryGetValue(testCase.PickleId, out var pickle))
                    throw new InvalidOperationException($"The test case '{testCaseStarted.TestCaseId}' or its pickle is not described in the messages.");

                // A test case with no finish message leaves its end time and duration null.
                finishedTestCases.TryGetValue(testCaseStarted.Id, out var testCaseFinished);
                // Attempt is set only when retries are involved: attempt 0 that will be retried
                // gives 0, attempt 2 gives 2, and a single attempt 0 that is not retried gives
                // null.
                var testResult = new LocalTestResult
                {
                    Name = pickle.Name,
                    ClassName = featureNames.TryGetValue(pickle.Uri ?? "", out var featureName) ? featureName : null,
                    StartTime = testCaseStarted.Timestamp?.ToDateTimeOffset(),
                    EndTime = testCaseFinished?.Timestamp?.ToDateTimeOffset(),
                    Attempt = testCaseStarted.Attempt > 0 || testCaseFinished?.WillBeRetried == true ? (int)testCaseStarted.Attempt : null
                };
                // If either time is missing, nullable subtraction makes the duration null.
                testResult.Duration = testResult.EndTime - testResult.StartTime;

                var errorMessages = new List<string>();
                var outcomes = new List<TestOutcome>();
                foreach (var testStep in testCase.TestSteps ?? new List<TestStep>())
                {
                    finishedSteps.TryGetValue((testCaseStarted.Id, testStep.Id), out var stepFinished);
                    var result = stepFinished?.TestStepResult;
                    var outcome = result.ToOutcome();
                    // Messages of passed steps are dropped, so the joined error message carries
                    // only non-passed results.
                    if (result?.Message != null && outcome != TestOutcome.Passed)
                        errorMessages.Add(result.Message);
                    outcomes.Add(outcome);

                    // Hooks count for the outcome and the error message but get no step result.
                    if (testStep.PickleStepId == null)
                        continue;

                    // Converts the duration to 100-nanosecond ticks: 1 s and 500,000,000 ns give
                    // 10,000,000 + 5,000,000 ticks, which is 1.5 seconds; a remainder under 100 ns
                    // is dropped.
                    testResult.StepResults.Add(new TestRunTestStepResult
                    {
                        Outcome = outcome,
                        ErrorMessage = result?.Message,
                        Duration = result?.Duration == null ? null : TimeSpan.FromTicks(result.Duration.Seconds * TimeSpan.TicksPerSecond + result.Duration.Nanos / 100)
                    });
                }

                // The worst known step outcome wins (outcomes are ordered from Error to Passed).
                var knownOutcomes = outcomes.Where(o => o != TestOutcome.Unknown).ToArray();
                // With no steps, or only unknown outcomes, the test outcome is Unknown.
                testResult.Outcome = knownOutcomes.Any() ? knownOutcomes.Min() : TestOutcome.Unknown;
                // Messages are joined in step order, hooks included, one per line.
                testResult.ErrorMessage = errorMessages.Any() ? string.Join(Environment.NewLine, errorMessages) : null;
                // The fallback number counts this test case's attachments in order, named ones
                // included, so an unnamed second attachment becomes attachment2. A body that isn't
                // already base64 is encoded as UTF-8 and then base64, and a null body gives empty
                // content.
                testResult.Attachments.AddRange(attachments
                    .Where(a => a.TestCaseStartedId == testCaseStarted.Id)
                    .Select((a, index) => new TestRunAttachment
                    {
                        FileName = a.FileName ?? $"attachment{index + 1}",
                        Base64Content = a.ContentEncoding == AttachmentContentEncoding.BASE64 ? a.Body : Convert.ToBase64String(Encoding.UTF8.GetBytes(a.Body ?? ""))
                    }));
                localTestRun.TestResults.Add(testResult);
            }

            return localTestRun;
        }

        private static IEnumerable<Envelope> ReadEnvelopes(Stream stream)
        {
            // The using inside the iterator disposes the reader when enumeration ends or stops
            // early. A JSON error on any line becomes InvalidOperationException and ends the read.
            using var reader = new NdjsonMessageReader(stream, line =>
            {
                try
                {
                    return JsonSerializer.Deserialize<Envelope>(line, SerializerOptions);
                }
                catch (JsonException ex)
                {
                    throw new InvalidOperationException("Invalid message: " + ex.Message, ex);
                }
            });
            foreach (var envelope in reader)
            {
                // Lines that deserialize to null are skipped.
                if (envelope != null)
                    yield return envelope;
            }
        }
    }
}
