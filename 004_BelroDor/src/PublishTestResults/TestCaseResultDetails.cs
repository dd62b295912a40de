using BelroDor.Analyzing;
using BelroDor.Parsing;

namespace BelroDor.PublishTestResults
{
    /// <summary>
    /// Links one test runner result to the local test case and source document it was matched to,
    /// plus the sync data used for publishing.
    /// </summary>
    public class TestCaseResultDetails
    {
        public LocalTestResult Result { get; }
        public ILocalTestCase LocalTestCase { get; }
        public ISourceDocument SourceDocument { get; }
        public ArtifactSyncData LocalArtifactSyncData { get; set; }
        /// <summary>
        /// Step bookkeeping that is set after construction; both values default to zero or null.
        /// </summary>
        public int IgnoredTestCaseStepsCount { get; set; }
        public int? ParameterListStepIndex { get; set; }

        public TestCaseResultDetails(LocalTestResult result, ILocalTestCase localTestCase, ISourceDocument sourceDocument, ArtifactSyncData localArtifactSyncData)
        {
            Result = result;
            LocalTestCase = localTestCase;
            SourceDocument = sourceDocument;
            LocalArtifactSyncData = localArtifactSyncData;
        }
    }
}
