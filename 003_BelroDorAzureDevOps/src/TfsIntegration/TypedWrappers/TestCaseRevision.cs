/*
 * Plain data holder pairing a revision number with its history comment.
 */
namespace BelroDor.AzureDevOps.TfsIntegration.TypedWrappers
{
    public class TestCaseRevision
    {
        public int Revision { get; set; }
        public string HistoryComment { get; set; }
    }
}
