/*
 * Two checks on a local test case: whether it has data rows, and whether it takes parameters.
 */
using System.Linq;

namespace BelroDor.Parsing
{
    public static class LocalTestCaseExtensions
    {
        public static bool HasDataRows(this ILocalTestCase localTestCase)
        {
            // Only the first row is checked for entries.
            return localTestCase.DataRows is {Length: > 0}
                && localTestCase.DataRows[0].Any();
        }

        public static bool IsDataDrivenTest(this ILocalTestCase localTestCase)
        {
            return localTestCase.ParameterNames is {Length: > 0};
        }
    }
}
