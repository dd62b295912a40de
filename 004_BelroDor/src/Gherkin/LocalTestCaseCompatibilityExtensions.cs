#nullable enable
using BelroDor.Parsing;
using BelroDor.Utils;

namespace BelroDor.Gherkin
{
    /// <summary>
    /// Extension methods to convert the local test case model interfaces to Gherkin-specific implementation classes.
    /// </summary>
    public static class LocalTestCaseCompatibilityExtensions
    {
        /// <summary>
        /// Converts the current <see cref="ILocalTestCase"/> (that can represent a scenario or rule) to a <see cref="ScenarioLocalTestCase"/> object.
        /// </summary>
        public static ScenarioLocalTestCase AsScenarioLocalTestCase(this ILocalTestCase localTestCase)
        {
            // Fails with NotSupported instead of an invalid cast, so callers see why a
            // non-scenario test case was refused.
            if (!(localTestCase is ScenarioLocalTestCase scenarioLocalTestCase))
                throw new BelroDorException(ErrorCode.NotSupported, "The local test case must be a Gherkin scenario to perform this operation.");

            return scenarioLocalTestCase;
        }

        /// <summary>
        /// Converts the current <see cref="ILocalTestCaseContainer"/> to a <see cref="FeatureFileLocalTestCaseContainer"/> object.
        /// </summary>
        public static FeatureFileLocalTestCaseContainer AsFeatureFileLocalTestCaseContainer(this ILocalTestCaseContainer localTestCaseContainer)
        {
            // Fails with NotSupported instead of an invalid cast when the container is not a
            // feature file.
            if (!(localTestCaseContainer is FeatureFileLocalTestCaseContainer featureFileLocalTestCaseContainer))
                throw new BelroDorException(ErrorCode.NotSupported, "The local test case container must be a Gherkin feature file to perform this operation.");

            return featureFileLocalTestCaseContainer;
        }
    }
}
