/*
 * Casts a generic local artifact or source document to its Gherkin-specific type, throwing a
 * NotSupported error rather than returning null when the object is another kind.
 */
using BelroDor.Parsing;
using BelroDor.Utils;

namespace BelroDor.Gherkin
{
    public static class LocalArtifactCompatibilityExtensions
    {
        public static ScenarioLocalTestCase AsScenarioLocalTestCase(this ILocalArtifact localArtifact)
        {
            // Subclasses of ScenarioLocalTestCase also pass this check.
            if (!(localArtifact is ScenarioLocalTestCase scenarioLocalTestCase))
                throw new BelroDorException(ErrorCode.NotSupported, "The local test case must be a Gherkin scenario to perform this operation.");

            return scenarioLocalTestCase;
        }

        public static FeatureFileSourceDocument AsFeatureFileLocalTestCaseContainer(this ISourceDocument sourceDocument)
        {
            if (!(sourceDocument is FeatureFileSourceDocument localTestCaseContainer))
                throw new BelroDorException(ErrorCode.NotSupported, "The local test case container must be a Gherkin feature file to perform this operation.");

            return localTestCaseContainer;
        }
    }
}
