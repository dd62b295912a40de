/*
 * Reads a test case title back into a scenario name. A leading "keyword:" part is removed only
 * when the keyword parser lists it as a local test case keyword, and each step yields its action
 * and expected-result parts in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.Analyzing;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Parsing;

namespace BelroDor.Synchronization
{
    public class TestCaseParser : ITestCaseParser
    {
        protected readonly BelroDorSettings _settings;

        public TestCaseParser(BelroDorSettings settings)
        {
            _settings = settings;
        }

        public string ParseTitle(string testCaseTitle, bool isDataDriven, IKeywordParser keywordParser, out string titlePrefix)
        {
            titlePrefix = null;

            // A null title yields an empty name and no prefix.
            if (testCaseTitle == null)
                return "";

            // Only the first colon separates the prefix, so "Scenario: A: B" gives the prefix
            // "Scenario" and the name "A: B".
            int separatorPosition = testCaseTitle.IndexOf(':');
            string withoutPrefix;
            if (separatorPosition < 0)
                withoutPrefix = testCaseTitle.Trim();
            else
            {
                titlePrefix = testCaseTitle.Substring(0, separatorPosition).Trim();
                withoutPrefix = testCaseTitle.Substring(separatorPosition + 1).Trim();
            }

            if (titlePrefix != null)
            {
                var keywords = keywordParser.GetLocalTestCaseKeywords(isDataDriven);
                // An unrecognised prefix is dropped, so a title like "Note: x" is kept whole.
                if (!keywords.Contains(titlePrefix))
                    titlePrefix = null;
            }

            if (titlePrefix == null)
                return testCaseTitle;

            return withoutPrefix;
        }

        public virtual IEnumerable<TestCaseStepSyncData> ParseStep(TestStepData testStepData, IKeywordParser keywordParser)
        {
            // Either part may be null; only the non-null parts are yielded, action first.
            if (testStepData.ActionStep != null)
                yield return testStepData.ActionStep;
            if (testStepData.ExpectedResultStep != null)
                yield return testStepData.ExpectedResultStep;
        }
    }
}
