/*
 * Holds one test step's id, its HTML title and expected result, and up to two source step
 * references.
 */
using System.Collections.Generic;
using BelroDor.AzureDevOps.Analyzing;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public class TestStepData
    {
        public int? StepId { get; set; }

        public HtmlString HtmlTitle { get; set; } = HtmlString.Empty;
        public HtmlString HtmlExpectedResult { get; set; } = HtmlString.Empty;

        public TestStepSourceData ActionStep { get; set; }
        public TestStepSourceData ExpectedResultStep { get; set; }

        /// <summary>
        /// Yields the action step first and then the expected-result step, skipping nulls, so it
        /// returns zero, one or two items.
        /// </summary>
        public IEnumerable<TestStepSourceData> GetSteps()
        {
            if (ActionStep != null)
                yield return ActionStep;
            if (ExpectedResultStep != null)
                yield return ExpectedResultStep;
        }
    }
}
