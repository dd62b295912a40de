/*
 * Loads a small TRX file through TestResultLoaderProvider and checks the run name, the framework
 * identifier, the single definition, its outcome and error message, the inner result and the
 * attachments. An attachment's backslash path is looked up under the In folder plus the result's
 * relativeResultsDirectory.
 */
using System;
using System.IO;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.PublishTestResults;
using BelroDor.AzureDevOps.PublishTestResults.Loaders;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tracing;
using Xunit;

namespace BelroDor.AzureDevOps.Tests
{
    public sealed class TestResultLoaderTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "belrodor-trx-" + Guid.NewGuid().ToString("N"));

        public TestResultLoaderTests() => Directory.CreateDirectory(_folder);

        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>
        /// Only PublishTestResultContext is settable; settings, tracer and tag services are null,
        /// so the loader runs here without any of them.
        /// </summary>
        private class Context : ISynchronizationContext
        {
            public ISyncSettings Settings => null;
            public IBelroDorTracer Tracer => null;
            public ITagServices TagServices => null;
            public PublishTestResultContext PublishTestResultContext { get; set; }
        }

        [Fact]
        public void Trx_file_is_loaded_with_definitions_outcomes_inner_results_and_windows_style_attachment_paths()
        {
            // "In" plus relativeResultsDirectory "run1" plus ResultFile path "shots\page.png"
            // gives this file; "shots\missing.png" has no file on disk.
            Directory.CreateDirectory(Path.Combine(_folder, "In", "run1", "shots"));
            File.WriteAllText(Path.Combine(_folder, "In", "run1", "shots", "page.png"), "png");
            var trxFile = Path.Combine(_folder, "results.trx");
            // The result with testId "unknown" matches no definition, so it adds no second
            // definition or result.
            File.WriteAllText(trxFile, @"<TestRun name='nightly' xmlns='http://microsoft.com/schemas/VisualStudio/TeamTest/2010'>
  <TestDefinitions>
    <UnitTest id='t1' name='AddTwoNumbers'><TestMethod className='Calc.Specs.AdditionFeature' name='AddTwoNumbers' adapterTypeName='executor://xunit/VsTestRunner2' /></UnitTest>
  </TestDefinitions>
  <Results>
    <UnitTestResult testId='t1' testName='AddTwoNumbers' outcome='Failed' relativeResultsDirectory='run1'>
      <Output><ErrorInfo><Message>expected 3</Message></ErrorInfo></Output>
      <ResultFiles><ResultFile path='shots\page.png' /><ResultFile path='shots\missing.png' /></ResultFiles>
      <InnerResults><UnitTestResult testId='t1' testName='row 1' outcome='Passed' /></InnerResults>
    </UnitTestResult>
    <UnitTestResult testId='unknown' testName='Other' outcome='Passed' />
  </Results>
</TestRun>");
            var args = new TestResultLoaderProviderArgs(new Context(), new TestResultConfiguration { FileFormat = TestResultFileFormat.Trx }, trxFile);

            // GetService picks the loader from the configuration's FileFormat, Trx here.
            var run = new TestResultLoaderProvider(null).GetService(args).LoadTestResult(args);

            Assert.Equal("nightly", run.Name);
            Assert.Equal("executor://xunit/VsTestRunner2", run.TestFrameworkIdentifier);
            var definition = Assert.Single(run.TestDefinitions);
            Assert.Equal("Calc.Specs.AdditionFeature", definition.ClassName);
            var result = Assert.Single(definition.Results);
            Assert.Equal(TestOutcome.Failed, result.Outcome);
            Assert.Equal("expected 3", result.ErrorMessage);
            // Of the two ResultFile entries only page.png exists, so exactly one attachment is
            // expected, named by its file name only.
            Assert.Equal("page.png", Assert.Single(result.Attachments).FileName);
            // The inner row result keeps its own outcome, Passed, under its failed parent.
            Assert.Equal(TestOutcome.Passed, Assert.Single(result.InnerResults).Outcome);
        }
    }
}
