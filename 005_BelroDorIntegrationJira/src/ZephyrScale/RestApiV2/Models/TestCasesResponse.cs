/*
 * One page of test cases with the next-page pointer, start index, page size, total count,
 * last-page flag and the values themselves.
 */
namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV2.Models
{
    public class TestCasesResponse
    {
        public string Next { get; set; }

        public long StartAt { get; set; }

        public long MaxResults { get; set; }

        public long Total { get; set; }

        public bool IsLast { get; set; }

        public TestCase[] Values { get; set; }
    }
}
