/*
 * Tag value object that stores its name exactly as given.
 */
namespace BelroDor.AzureDevOps.Parsing
{
    public class LocalTestCaseTag : ILocalTestCaseTag
    {
        public string Name { get; }

        public LocalTestCaseTag(string name)
        {
            Name = name;
        }
    }
}
