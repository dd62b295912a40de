/*
 * Tests parse feature text as a push would and check the scenarios that come out. Each test writes
 * its text to Calculator.feature in a temporary folder, and a project that lists only that file is
 * parsed into a feature document. The document's scenarios are then analyzed into synchronizable
 * data, which needs the document and test case from Parse first. Other tests match test results
 * back to scenarios through the xUnit and SpecRun matchers. The last two tests show how a
 * duplicate test case tag and a Gherkin syntax error make parsing fail.
 */
using System;
using System.IO;
using System.Linq;
using BelroDor.Analyzing;
using BelroDor.Gherkin;
using BelroDor.Parsing;
using BelroDor.Projects;
using BelroDor.PublishTestResults;
using BelroDor.PublishTestResults.Matchers;
using BelroDor.Synchronization;
using BelroDor.Utils;
using Xunit;

namespace BelroDor.Tests
{
    /// <summary>
    /// Feature files read through the Gherkin source document parser and analyzed into the
    /// synchronizable test case content, as a push does it, and test results matched back to them.
    /// </summary>
    public class GherkinSourceDocumentParserTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("belrodor-tests-").FullName;
        /// <summary>
        /// One command context serves both the parser and the analyzer. Its tag services are built
        /// from the default settings, and those settings fix the test case tag prefix.
        /// </summary>
        private readonly TestCommandContext _commandContext = new TestCommandContext(new RecordingTracer());

        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>
        /// The project lists exactly one file, so Single yields its reference. The cast holds only
        /// for the feature document that this parser returns.
        /// </summary>
        private FeatureFileSourceDocument Parse(string featureText)
        {
            File.WriteAllText(System.IO.Path.Combine(_folder, "Calculator.feature"), featureText);
            var project = new FileListSyncProject(_folder, new[] { "Calculator.feature" });
            var args = new SourceDocumentParserArgs(project, project.SourceReferences.Single(), _commandContext);
            var parser = new GherkinSourceDocumentParser(_commandContext.TagServices);
            Assert.True(parser.CanProcess(args));
            return (FeatureFileSourceDocument)parser.Parse(args);
        }

        /// <summary>
        /// The sync context carries the command context, the document and the test case. The
        /// analyzer reads the background and the examples through it, not only from the test case.
        /// </summary>
        private ArtifactSyncData Analyze(ISourceDocument document, ILocalTestCase testCase)
        {
            var artifactSyncContext = new TestArtifactSyncContext(_commandContext, document, testCase);
            return new GherkinLocalTestCaseAnalyzer().Analyze(new LocalArtifactAnalyzerArgs(testCase, artifactSyncContext));
        }

        [Fact]
        public void Scenarios_become_local_test_cases_with_their_test_case_link_steps_and_examples()
        {
            var document = Parse(@"Feature: Calculator

Background:
  Given a calculator

@tc:123 @smoke
Scenario: Add two numbers
  Given I have entered 50 into the calculator
  When I press add
  Then the result should be 120
  And the screen is green

Scenario Outline: Subtract
  When I subtract <b> from <a>
  Then the result should be <r>
  Examples:
    | a | b | r |
    | 5 | 1 | 4 |
    | 9 | 3 | 6 |
");

            Assert.Equal("Calculator", document.Name);
            // The background does not become a test case, so two scenarios give two local test
            // cases.
            Assert.Equal(2, document.LocalTestCases.Length);

            var add = (ScenarioLocalTestCase)document.LocalTestCases[0];
            Assert.Equal("Add two numbers", add.Name);
            // With the default configuration, the tag tc:123 links the scenario to existing test
            // case 123.
            Assert.Equal(TestCaseIdentifier.CreateExistingFromNumericId(123), add.IdLink.Id);
            // The local test case keeps both tags in source order, including the linking tag.
            Assert.Equal(new[] { "tc:123", "smoke" }, add.Tags.Select(t => t.Name));
            Assert.False(add.IsScenarioOutline);

            var addData = Analyze(document, add);
            Assert.Equal("Add two numbers", addData.Title);
            // The test case tag links the scenario; it is not synchronized as a tag.
            Assert.Equal(new[] { "smoke" }, addData.Tags);
            // The background's Given comes first, followed by the scenario's four steps, for five
            // steps in all.
            Assert.Equal(new[] { "Given ", "Given ", "When ", "Then ", "And " }, addData.TestSteps.Select(s => s.Keyword));
            // The prefix marks a step as coming from the background.
            Assert.Equal("Background: ", addData.TestSteps[0].Prefix);
            // An "And" after a "Then" is an outcome step too.
            Assert.Equal(new bool?[] { false, false, false, true, true }, addData.TestSteps.Select(s => s.IsOutcomeStep));

            var subtract = (ScenarioLocalTestCase)document.LocalTestCases[1];
            Assert.Null(subtract.IdLink);
            Assert.True(subtract.IsScenarioOutline);
            // The test count is the number of example rows, here 2.
            Assert.Equal(2, subtract.TestCount);

            var subtractData = Analyze(document, subtract);
            Assert.True(subtractData.IsDataDriven);
            // Index 1 is the outline's When step, because the background step sits at 0.
            // Parameters are listed in the order they appear in the text, so <b> comes before <a>.
            Assert.Equal(new[] { "b", "a" }, subtractData.TestSteps[1].Text.Parts.Where(p => p.IsParameter).Select(p => p.ParameterName));
            // ParamValues[1] is the second example row, with its values in column order a, b and
            // r.
            Assert.Equal(new[] { "9", "3", "6" }, subtractData.ParamValues[1].Select(v => v.Value));
        }

        [Fact]
        public void An_xUnit_outline_result_whose_value_holds_a_closing_bracket_gives_its_example_arguments()
        {
            var document = Parse("Feature: Calculator\n\nScenario Outline: Show\n  Then the screen shows <text>\n  Examples:\n    | text |\n    | 5] |\n");
            // The result name has the xUnit form, and the quoted argument holds the closing
            // bracket.
            var result = new LocalTestResult { Name = "Show(text: \"5]\", exampleTags: [])" };

            // Matching runs on a separate task so that the test can bound it with a timeout
            // instead of blocking forever.
            var arguments = System.Threading.Tasks.Task.Run(() => new XUnitTestRunnerResultMatcher().GetInvocationArguments(result, document.LocalTestCases[0], document, null));

            // Wait returns false if matching has not finished within 5000 ms, and then the test
            // fails with this message.
            Assert.True(arguments.Wait(5000), "matching the result did not end");
            // The bracket inside the quoted value stays part of the value and does not end the
            // argument list.
            Assert.Equal("5]", arguments.Result["text"]);
        }

        [Fact]
        public void A_SpecRun_run_gets_the_SpecRun_matcher_and_its_results_match_by_scenario_and_feature_name()
        {
            var document = Parse("Feature: Calculator\n\nScenario: Add\n  When I press add\n");
            // The provider uses the run's framework identifier to pick the matcher.
            var args = new TestRunnerResultMatcherArgs(_commandContext, new LocalTestRun { TestFrameworkIdentifier = "executor://specrun/executorV3" });

            var matcher = Assert.IsType<SpecRunTestResultMatcher>(ServiceProviders.GetService(new TestResultMatcherProvider(), args));

            var selector = matcher.GetLocalTestCaseResultSelector(document.LocalTestCases[0], document, args);
            // A SpecRun result name has the form "<scenario> in <feature>", and the feature name
            // must match as well, as the next line shows.
            Assert.True(selector.Func(new LocalTestResult { Name = "Add in Calculator" }));
            Assert.False(selector.Func(new LocalTestResult { Name = "Add in Other" }));
        }

        [Fact]
        public void Two_test_case_tags_on_one_scenario_are_an_error()
        {
            var ex = Assert.Throws<BelroDorException>(() => Parse(@"Feature: Calculator

@tc:1 @tc:2
Scenario: Add
  When I press add
"));
            // The error names the scenario and keeps the cause.
            Assert.Equal(ErrorCode.GherkinSourceDocumentParserUnableToProcessScenario, ex.ErrorCode);
            Assert.Contains("'Add'", ex.Message);
            // The inner exception carries the cause: two tags with the same test case prefix.
            Assert.Equal(ErrorCode.SyncMultipleTestCaseTagsWithSamePrefix, Assert.IsType<BelroDorException>(ex.InnerException).ErrorCode);
        }

        [Fact]
        public void A_feature_file_with_a_syntax_error_is_not_read()
        {
            // Throws needs the exact type, so a syntax error surfaces as the wrapper exception,
            // not as a plain BelroDorException.
            Assert.Throws<BelroDorWrapperException>(() => Parse(@"Feature: Calculator

Scenario: Add
  When I press add
  | a |
 this line is not Gherkin
"));
        }
    }
}
