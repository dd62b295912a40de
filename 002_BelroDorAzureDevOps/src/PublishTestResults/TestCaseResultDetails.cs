/*
 * Links one test run result to the local test case and container it was matched to. The result,
 * case and container are fixed at construction. The source data, the count of ignored steps and
 * the optional parameter list step index can be set afterwards.
 */
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Parsing;

namespace BelroDor.AzureDevOps.PublishTestResults
{
    public class TestCaseResultDetails
    {
        public TestRunTestResult Result { get;}
        public ILocalTestCase LocalTestCase { get; }
        public ILocalTestCaseContainer LocalTestCaseContainer { get; }
        public TestCaseSourceData LocalTestCaseSource { get; set; }
        public int IgnoredTestCaseStepsCount { get; set; }
        public int? ParameterListStepIndex { get; set; }

        public TestCaseResultDetails(TestRunTestResult result, ILocalTestCase localTestCase, ILocalTestCaseContainer localTestCaseContainer, TestCaseSourceData localTestCaseSource)
        {
            Result = result;
            LocalTestCase = localTestCase;
            LocalTestCaseContainer = localTestCaseContainer;
            LocalTestCaseSource = localTestCaseSource;
        }
    }
}
