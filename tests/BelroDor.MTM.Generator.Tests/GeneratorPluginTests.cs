/*
 * Runs SpecFlow's generator over an in-memory feature with the BelroDor.MTM plug-in loaded, then
 * searches the generated C# text. By default an outline gets an _MtmWrapper_ method that calls the
 * outline method with values from the data row. In merged-examples mode the wrapper calls each
 * generated example method through RunExample. A plain scenario gets no wrapper in either mode.
 * Each call to Generate builds its own containers, so no configuration carries over between tests.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BelroDor.MTM.SpecFlowPlugin.Generator;
using BoDi;
using TechTalk.SpecFlow.Configuration;
using TechTalk.SpecFlow.Generator;
using TechTalk.SpecFlow.Generator.Interfaces;
using TechTalk.SpecFlow.UnitTestProvider;
using Xunit;

namespace BelroDor.MTM.Generator.Tests
{
    /// <summary>
    /// Runs SpecFlow's generator with the plug-in loaded from its assembly, as a SpecFlow project's build does.
    /// </summary>
    public class GeneratorPluginTests
    {
        /// <summary>
        /// The feature tag holds the project URL with an escaped space, and the scenario tag holds
        /// test case id 42. The default-mode test expects the collection and "Calc Project"
        /// separated by a semicolon, with %20 decoded.
        /// </summary>
        private const string OutlineFeature = @"@tfs:http://tfs.example/DefaultCollection/Calc%20Project
Feature: Calculator

@tc:42
Scenario Outline: Add numbers
	Given I have entered <first> and <second>
Examples:
	| first | second |
	| 1     | 2      |
	| 3     | 4      |
";

        // The plug-in's entry in specflow.json.
        private const string MergedExamples = "{ \"plugins\": [ { \"name\": \"BelroDor.MTM\", \"parameters\": \"merged-examples\" } ] }";

        /// <summary>
        /// Registers the MSTest provider and the project settings in a host container, then builds
        /// the generator container with the plug-in and generates code for Calculator.feature. If
        /// generation fails, the assertion message joins all error messages, or is empty when
        /// Errors is null.
        /// </summary>
        private static string Generate(string feature, SpecFlowConfigurationHolder configuration)
        {
            // The MSTest provider is chosen the way SpecFlow's MSTest plug-in chooses it.
            var host = new ObjectContainer();
            var unitTestProvider = new UnitTestProviderConfiguration();
            unitTestProvider.UseUnitTestProvider("mstest");
            host.RegisterInstanceAs(unitTestProvider);
            var projectSettings = new ProjectSettings { ProjectFolder = ".", ProjectName = "Calc", DefaultNamespace = "Calc", ConfigurationHolder = configuration };
            // The plug-in is given by its assembly path, so SpecFlow loads it from the file as a
            // project build does.
            var plugin = new GeneratorPluginInfo(typeof(SpecFlowGeneratorPlugin).Assembly.Location);
            var container = new GeneratorContainerBuilder().CreateContainer(configuration, projectSettings, new[] { plugin }, host);
            var result = container.Resolve<ITestGenerator>().GenerateTestFile(new FeatureFileInput("Calculator.feature") { FeatureFileContent = feature }, new GenerationSettings());
            Assert.True(result.Success, string.Join("; ", result.Errors?.Select(e => e.Message) ?? new string[0]));
            return result.GeneratedTestCode;
        }

        [Fact]
        public void Default_mode_adds_a_test_case_data_driven_wrapper_calling_the_outline()
        {
            var code = Generate(OutlineFeature, new SpecFlowConfigurationHolder());

            Assert.Contains("void _MtmWrapper_AddNumbers()", code);
            Assert.Contains("\"http://tfs.example/DefaultCollection;Calc Project\", \"42\"", code);
            // The wrapper passes a parameter from the current data row only after checking that
            // the table has a column with that name.
            Assert.Contains("this.AddNumbers(this.TestContext.DataRow.Table.Columns.Contains(\"first\")", code);
            Assert.Contains("void AddNumbers(string first, string second, string[] exampleTags)", code);
        }

        [Fact]
        public void Merged_examples_mode_adds_a_wrapper_running_every_example_method()
        {
            var code = Generate(OutlineFeature, new SpecFlowConfigurationHolder(ConfigSource.Json, MergedExamples));

            Assert.Contains("void _MtmWrapper_AddNumbers()", code);
            Assert.Contains("private void RunExample(", code);
            // Every delegate of the wrapper names a method that the generator wrote.
            var targets = Regex.Matches(code, @"new System\.Action\(this\.(\w+)\)").Select(m => m.Groups[1].Value).Distinct().ToList();
            // Expected targets are two example methods plus TestInitialize and TestTearDown.
            // Distinct and sorting make repeats and delegate order irrelevant.
            Assert.Equal(new[] { "AddNumbers_1", "TestTearDown", "TestInitialize", "AddNumbers_3" }.OrderBy(t => t), targets.OrderBy(t => t));
            Assert.All(targets, t => Assert.Matches(@"void " + t + @"\(\)", code));
        }

        [Theory]
        [InlineData("")]
        [InlineData(MergedExamples)]
        public void Feature_without_outline_gets_no_wrapper(string configuration)
        {
            // Cutting the text before "Examples:", renaming the keyword and replacing the
            // placeholders with literals turns the outline into a plain scenario that keeps the
            // same tags.
            var feature = OutlineFeature.Substring(0, OutlineFeature.IndexOf("Examples:")).Replace("Scenario Outline", "Scenario").Replace("<first> and <second>", "1 and 2");
            // An empty string and the merged-examples JSON cover both modes.
            var code = Generate(feature, new SpecFlowConfigurationHolder(ConfigSource.Json, configuration));

            Assert.Contains("void AddNumbers()", code);
            Assert.DoesNotContain("_MtmWrapper_", code);
        }
    }
}
