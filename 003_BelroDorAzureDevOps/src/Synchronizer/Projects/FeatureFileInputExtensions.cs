/*
 * Converts an IFeatureFileInput back to SpecFlow's FeatureFileInput, returning the wrapped
 * instance when one exists and otherwise building a new one from only the project-relative path.
 */
using TechTalk.SpecFlow.Generator.Interfaces;

namespace BelroDor.AzureDevOps.Synchronizer.Projects
{
    public static class FeatureFileInputExtensions
    {
        public static FeatureFileInput ToSpecFlowFeatureFileInput(this IFeatureFileInput featureFileInput)
        {
            SpecFlowFeatureFileInputWrapper wrapper = featureFileInput as SpecFlowFeatureFileInputWrapper;
            if (wrapper != null)
                return wrapper.FeatureFileInput;
            return new FeatureFileInput(featureFileInput.ProjectRelativePath);
        }
    }
}
