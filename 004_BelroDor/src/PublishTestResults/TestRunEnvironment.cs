/*
 * Mutable data holder describing where a test run executed: framework, platform, operating system
 * and processor, plus optional pipeline and Git details.
 */
namespace BelroDor.PublishTestResults;

public class TestRunEnvironment
{
    /// <summary>
    /// An immutable pipeline description whose values are fixed at construction.
    /// </summary>
    public class PipelineDetails
    {
        public PipelineDetails(string name, string url, string buildNumber)
        {
            Name = name;
            Url = url;
            BuildNumber = buildNumber;
        }

        public string Name { get; }
        public string Url { get; }
        public string BuildNumber { get; }
    }

    /// <summary>
    /// An immutable Git description whose values are fixed at construction; any of its values may
    /// be passed as null.
    /// </summary>
    public class GitDetails
    {
        public GitDetails(string remote, string revision, string branch, string tag)
        {
            Remote = remote;
            Revision = revision;
            Branch = branch;
            Tag = tag;
        }

        public string Remote { get; }
        public string Revision { get; }
        public string Branch { get; }
        public string Tag { get; }
    }

    public string TestFramework { get; set; }

    public string Platform { get; set; }

    public string OperatingSystem { get; set; }

    public string Processor { get; set; }

    /// <summary>
    /// These two properties may be null when no pipeline or Git information was gathered.
    /// </summary>
    public PipelineDetails Pipeline { get; set; }
    public GitDetails Git { get; set; }
}
