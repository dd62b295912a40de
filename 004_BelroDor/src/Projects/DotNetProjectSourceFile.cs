/*
 * Extends a generic source file with whether it came from a wildcard match and the generator
 * namespace taken from the item metadata.
 */
namespace BelroDor.Projects
{
    public class DotNetProjectSourceFile : GenericSourceFile
    {
        public DotNetProjectSourceFile(string projectRelativePath, string type, bool isWildcardSpec = false, string generatorCustomNamespace = null)
            : base(projectRelativePath, type)
        {
            IsWildcardSpec = isWildcardSpec;
            GeneratorCustomNamespace = generatorCustomNamespace;
        }

        public bool IsWildcardSpec { get; }
        public string GeneratorCustomNamespace { get; }
    }
}
