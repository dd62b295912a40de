/*
 * Feature file input that always reports the type "Gherkin" to its base and adds code generation
 * details; when omitted, the flags default to false and the namespace to null.
 */
namespace BelroDor.AzureDevOps.Synchronizer.Projects
{
    public class CodeGenerationSupportedFeatureFileInput : GenericFeatureFileInput
    {
        public bool DesignTimeGeneration { get; }
        public string CustomToolNamespace { get; }
        public bool IsWildcardSpec { get; }

        public CodeGenerationSupportedFeatureFileInput(string projectRelativePath, bool designTimeGeneration = false,
            string customToolNamespace = null, bool isWildcardSpec = false) : base(projectRelativePath, "Gherkin")
        {
            DesignTimeGeneration = designTimeGeneration;
            CustomToolNamespace = customToolNamespace;
            IsWildcardSpec = isWildcardSpec;
        }
    }
}
