/*
 * Holds a test step's title and expected result as HTML strings.
 */
namespace BelroDor.MTM.Interfaces.TfsIntegration
{
    public class TestStepData
    {
        public string HtmlTitle { get; set; }

        public string HtmlExpectedResult { get; set; }
    }
}
