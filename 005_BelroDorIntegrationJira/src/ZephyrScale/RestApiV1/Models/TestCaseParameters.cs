/*
 * Parameter table of a test case: variable definitions plus entries, each one mapping strings to
 * strings.
 */
using System.Collections.Generic;

namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models
{
    public class TestCaseParameters
    {
        public TestCaseParameterDefinition[] Variables { get; set; }

        public Dictionary<string, string>[] Entries { get; set; }

    }
}
