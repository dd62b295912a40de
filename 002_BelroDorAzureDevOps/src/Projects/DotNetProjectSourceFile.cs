/*
 * A project source file plus its project-file metadata: whether it came from a wildcard include or
 * a folder scan, and its Generator and CustomToolNamespace values, which are null when absent.
 */
namespace BelroDor.AzureDevOps.Projects
{
    public class DotNetProjectSourceFile : GenericSourceFile
    {
        public bool IsWildcardSpec { get; }
        public string DesignTimeGenerator { get; }
        public string GeneratorCustomNamespace { get; }

        public DotNetProjectSourceFile(string projectRelativePath, string type, bool isWildcardSpec = false, 
            string designTimeGenerator = null, string generatorCustomNamespace = null) 
            : base(projectRelativePath, type)
        {
            IsWildcardSpec = isWildcardSpec;
            DesignTimeGenerator = designTimeGenerator;
            GeneratorCustomNamespace = generatorCustomNamespace;
        }
    }
}
