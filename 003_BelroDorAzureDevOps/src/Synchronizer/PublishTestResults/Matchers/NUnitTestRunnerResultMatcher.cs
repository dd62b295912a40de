/*
 * Finds results from adapters whose type name contains "nunit" and accepts two naming forms for
 * each scenario. One is an identifier form built with ToIdentifier, with the class ending in
 * ".<feature identifier>Feature". The other uses the raw feature and scenario text, with the class
 * ending in ".<feature name>". A definition matches if either form fits, so results from both
 * naming schemes are found by one selector.
 */
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using TechTalk.SpecFlow.Tracing;
using System;
using System.Text.RegularExpressions;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Matchers
{
    public class NUnitTestRunnerResultMatcher : OutlineMergingMatcher, ITestRunnerResultMatcher
    {
        public TestRunner TestRunner => TestRunner.NUnit;

        public bool CanMatch(string adapterTypeName)
        {
            return adapterTypeName.IndexOf("nunit", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        protected override MatchResultSelector GetScenarioResultSelector(string featureName, string scenarioName, string featureFilePath, string defaultNamespace)
        {
            string oldClassNameSuffix = "." + featureName.ToIdentifier() + "Feature";
            string oldMethodName = scenarioName.ToIdentifier();
            string newClassNameSuffix = "." + featureName;
            string newMethodName = scenarioName;

            bool TestDefinitionMatcherOldFormat(TestRunUnitTestDefinition td) => td.MethodName == oldMethodName && (td.ClassName?.EndsWith(oldClassNameSuffix) ?? false);
            bool TestDefinitionMatcherNewFormat(TestRunUnitTestDefinition td) => td.MethodName == newMethodName && (td.ClassName?.EndsWith(newClassNameSuffix) ?? false);
            // Either format is enough. A null class name makes that format fail rather than throw.
            bool SelectorLambda(TestRunUnitTestDefinition td) => TestDefinitionMatcherOldFormat(td) || TestDefinitionMatcherNewFormat(td);

            return new MatchResultSelector($"classNameSuffix: {oldClassNameSuffix}, methodName: {oldMethodName}", SelectorLambda);
        }

        protected override MatchResultSelector GetScenarioOutlineResultSelector(string featureName, string scenarioName, string featureFilePath, string defaultNamespace)
        {
            string oldClassNameSuffix = "." + featureName.ToIdentifier() + "Feature";
            // Outline examples carry their arguments in parentheses after the name, and the
            // pattern needs at least one character between them. For raw scenario text "Add",
            // "Add(1,2)" matches but "Add" and "Add()" do not.
            Regex oldTestNameRe = new Regex("^" + Regex.Escape(scenarioName.ToIdentifier()) + @"\(.+\)$");
            string newClassNameSuffix = "." + featureName;
            Regex newTestNameRe = new Regex("^" + Regex.Escape(scenarioName) + @"\(.+\)$");

            // Regex.Escape keeps dots, brackets and other metacharacters in the scenario text
            // literal.
            bool TestDefinitionMatcherOldFormat(TestRunUnitTestDefinition td) => oldTestNameRe.IsMatch(td.Name) && (td.ClassName?.EndsWith(oldClassNameSuffix) ?? false);
            bool TestDefinitionMatcherNewFormat(TestRunUnitTestDefinition td) => newTestNameRe.IsMatch(td.Name) && (td.ClassName?.EndsWith(newClassNameSuffix) ?? false);
            bool SelectorLambda(TestRunUnitTestDefinition td) => TestDefinitionMatcherOldFormat(td) || TestDefinitionMatcherNewFormat(td);

            return new MatchResultSelector($"classNameSuffix: {oldClassNameSuffix}, testNameRe: {oldTestNameRe}", SelectorLambda);
        }
    }
}
