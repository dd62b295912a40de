/*
 * Holds a test step's title and expected result as HtmlString values, both starting as
 * HtmlString.Empty rather than null.
 */
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public class TestStepData
    {
        public HtmlString HtmlTitle { get; set; } = HtmlString.Empty;
        public HtmlString HtmlExpectedResult { get; set; } = HtmlString.Empty;
    }
}
