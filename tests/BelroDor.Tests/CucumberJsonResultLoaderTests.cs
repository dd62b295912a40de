/*
 * Tests the Cucumber JSON loader on real files. Each test writes its JSON text to a result file in
 * a temporary folder, loads it through the loader, and checks the run it returns. The loader
 * reports warnings to a recording tracer, which the tests then inspect. One test instead checks
 * which loader the provider picks for the Reqnroll NUnit v2 format. Dispose removes the folder
 * after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BelroDor;
using BelroDor.Analyzing;
using BelroDor.Configuration;
using BelroDor.IO;
using BelroDor.PublishTestResults;
using BelroDor.PublishTestResults.Loaders;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using Xunit;

namespace BelroDor.Tests
{
    /// <summary>
    /// The test result loaders of publish-test-results (Cucumber JSON above all), on result files
    /// written to a temporary folder and read through the real file system.
    /// </summary>
    public class CucumberJsonResultLoaderTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance of the class for every test, so each test gets its own
        /// folder and cannot see another test's result file.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("belrodor-tests-").FullName;
        /// <summary>
        /// The loader receives this tracer through the command context, so warnings it raises
        /// during loading show up here for the assertions.
        /// </summary>
        private readonly RecordingTracer _tracer = new RecordingTracer();

        /// <summary>
        /// The delete is recursive, so it also removes the result.json that Load wrote.
        /// </summary>
        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>
        /// Every call writes to the same result.json, so a second call in one test replaces the
        /// first file. CanProcess is asserted first, so a loader that rejects the format or path
        /// fails the test at that point rather than inside LoadTestResult.
        /// </summary>
        private LocalTestRun Load(string json)
        {
            var path = System.IO.Path.Combine(_folder, "result.json");
            File.WriteAllText(path, json);
            var args = new TestResultLoaderProviderArgs(new TestCommandContext(_tracer),
                new TestResultConfiguration { ResultFormat = "cucumberJson" }, path);
            var loader = new CucumberJsonResultLoader();
            Assert.True(loader.CanProcess(args));
            return loader.LoadTestResult(args);
        }

        [Fact]
        public void Scenario_gets_background_steps_first_and_its_worst_step_outcome()
        {
            var run = Load(@"[{ ""name"": ""Calculator"", ""elements"": [
                { ""type"": ""background"", ""name"": """", ""steps"": [
                    { ""keyword"": ""Given "", ""name"": ""a calculator"", ""result"": { ""status"": ""passed"", ""duration"": 1000000 } } ] },
                { ""type"": ""scenario"", ""name"": ""Add two numbers"", ""line"": 7, ""steps"": [
                    { ""keyword"": ""When "", ""name"": ""I add 1 and 2"", ""result"": { ""status"": ""passed"", ""duration"": 2000000 } },
                    { ""keyword"": ""Then "", ""name"": ""the result is 3"", ""result"": { ""status"": ""failed"", ""error_message"": ""expected 3 but was 4"" } } ] },
                { ""type"": ""scenario"", ""name"": ""Subtract"", ""steps"": [
                    { ""keyword"": ""When "", ""name"": ""I subtract"", ""result"": { ""status"": ""passed"" } } ] } ] }]");

            Assert.Equal("executor://cucumber/json", run.TestFrameworkIdentifier);
            // Three elements give only two results, because the background element is not a test
            // of its own.
            Assert.Equal(2, run.TestResults.Count);

            var add = run.TestResults[0];
            Assert.Equal("Calculator", add.ClassName);
            Assert.Equal("Add two numbers", add.Name);
            // The scenario outcome is its worst step outcome: passed, passed and failed give
            // Failed.
            Assert.Equal(TestOutcome.Failed, add.Outcome);
            // The background's step comes first in the step list, ahead of the scenario's own When
            // and Then steps.
            Assert.Equal(new[] { TestOutcome.Passed, TestOutcome.Passed, TestOutcome.Failed }, add.StepResults.ConvertAll(s => s.Outcome));
            // The assertion uses Contains rather than Equal, so the error message may hold more
            // than the step's error_message text.
            Assert.Contains("expected 3 but was 4", add.ErrorMessage);

            // The background belongs to the next scenario only.
            var subtract = run.TestResults[1];
            Assert.Equal(TestOutcome.Passed, subtract.Outcome);
            Assert.Single(subtract.StepResults);
            // Every status in this file is a known one, so loading raises no warnings at all.
            Assert.Empty(_tracer.Warnings);
        }

        [Fact]
        public void The_Reqnroll_NUnit_v2_format_has_a_loader()
        {
            var args = new TestResultLoaderProviderArgs(new TestCommandContext(_tracer),
                new TestResultConfiguration { ResultFormat = "ReqnrollNUnit2Xml" }, System.IO.Path.Combine(_folder, "result.xml"));

            // result.xml is never written, so only the loader's selection by ResultFormat is
            // checked. GetService returns an object, which is why IsType is used.
            Assert.IsType<ReqnrollNUnit2XmlResultLoader>(ServiceProviders.GetService(new TestResultLoaderProvider(), args));
        }

        [Fact]
        public void Unknown_step_status_is_warned_about_and_not_taken_as_passed()
        {
            var run = Load(@"[{ ""name"": ""F"", ""elements"": [
                { ""type"": ""scenario"", ""name"": ""S"", ""steps"": [
                    { ""keyword"": ""Given "", ""name"": ""x"", ""result"": { ""status"": ""exploded"" } } ] } ] }]");

            var result = Assert.Single(run.TestResults);
            // The test only requires that an unknown status is not read as Passed; it does not fix
            // which outcome it becomes.
            Assert.NotEqual(TestOutcome.Passed, result.Outcome);
            Assert.Contains(_tracer.Warnings, w => w.WarningCode == WarningCode.LoaderUnknownCucumberJsonOutcome);
        }
    }
}
