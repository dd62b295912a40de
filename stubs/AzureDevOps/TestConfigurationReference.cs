// Stand-in for Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi.TestConfigurationReference
// of the Azure DevOps client libraries (not served): a test configuration (id and name) that a test
// suite assigns to its test points.
namespace Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi
{
    public class TestConfigurationReference
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
