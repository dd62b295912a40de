/*
 * Adapts SpecFlow's FeatureFileInput to IFeatureFileInput and keeps the wrapped instance, so
 * ToSpecFlowFeatureFileInput can hand the same object back unchanged.
 */
using TechTalk.SpecFlow.Generator.Interfaces;

namespace BelroDor.AzureDevOps.Synchronizer.Projects
{
    public class SpecFlowFeatureFileInputWrapper : IFeatureFileInput
    {
        public FeatureFileInput FeatureFileInput { get; }
        public SpecFlowFeatureFileInputWrapper(FeatureFileInput featureFileInput)
        {
            FeatureFileInput = featureFileInput;
        }

        public string ProjectRelativePath => FeatureFileInput.ProjectRelativePath;
    }
}
