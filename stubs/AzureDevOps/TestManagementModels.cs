// Stand-in for the test plan and suite models of Microsoft.TeamFoundation.TestManagement.WebApi of the
// Azure DevOps client libraries (not served).
namespace Microsoft.TeamFoundation.TestManagement.WebApi
{
    public class ShallowReference
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
    }

    public class TestPlan
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public ShallowReference RootSuite { get; set; }
        public ShallowReference Project { get; set; }
    }

    public class TestSuite
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string SuiteType { get; set; }
        public ShallowReference Project { get; set; }
        public ShallowReference Plan { get; set; }
        /// <summary>Null for the root suite of a plan.</summary>
        public ShallowReference Parent { get; set; }
    }

    /// <summary>A test case of a suite.</summary>
    public class SuiteTestCase
    {
        public ShallowReference Workitem { get; set; }
    }

    public class SuiteCreateModel
    {
        public SuiteCreateModel(string suiteType, string name, string queryString)
        {
            SuiteType = suiteType;
            Name = name;
            QueryString = queryString;
        }

        public string SuiteType { get; }
        public string Name { get; }
        public string QueryString { get; }
    }

    /// <summary>A null value leaves that property of the suite as it is.</summary>
    public class SuiteUpdateModel
    {
        public SuiteUpdateModel(string name, ShallowReference parent, string queryString)
        {
            Name = name;
            Parent = parent;
            QueryString = queryString;
        }

        public string Name { get; }
        public ShallowReference Parent { get; }
        public string QueryString { get; }
    }
}
