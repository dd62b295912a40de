/*
 * Parses remote test cases back into local form: a title with its prefix returned separately, and
 * steps.
 */
using System.Collections.Generic;
using BelroDor.Analyzing;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Parsing;

namespace BelroDor.Synchronization
{
    public interface ITestCaseParser
    {
        string ParseTitle(string testCaseTitle, bool isDataDriven, IKeywordParser keywordParser, out string titlePrefix);
        /// <summary>
        /// A single remote step can produce several local steps.
        /// </summary>
        IEnumerable<TestCaseStepSyncData> ParseStep(TestStepData testStepData, IKeywordParser keywordParser);
    }
}
