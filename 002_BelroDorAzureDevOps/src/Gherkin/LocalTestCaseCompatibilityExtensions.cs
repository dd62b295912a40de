/*
 * Downcasts the generic local test case and container interfaces to their Gherkin types, throwing
 * NotSupportedException when any other implementation is passed, so Gherkin-specific code can
 * require these types with one call.
 */
using System;
using BelroDor.AzureDevOps.Parsing;

namespace BelroDor.AzureDevOps.Gherkin
{
    public static class LocalTestCaseCompatibilityExtensions
    {
        public static ScenarioLocalTestCase AsScenarioLocalTestCase(this ILocalTestCase localTestCase)
        {
            // A null argument fails the type test too, so it throws the same
            // NotSupportedException.
            if (!(localTestCase is ScenarioLocalTestCase scenarioLocalTestCase))
            {
                throw new NotSupportedException("Generic local test case not supported for this configuration!");
            }

            return scenarioLocalTestCase;
        }

        public static FeatureFileLocalTestCaseContainer AsFeatureFileLocalTestCaseContainer(this ILocalTestCaseContainer localTestCaseContainer)
        {
            if (!(localTestCaseContainer is FeatureFileLocalTestCaseContainer featureFileLocalTestCaseContainer))
            {
                throw new NotSupportedException("Generic local test case container not supported for this configuration!");
            }

            return featureFileLocalTestCaseContainer;
        }
    }
}
