/*
 * Walks a local test run depth-first: the run, then each test definition, then each definition's
 * results and, recursively, their inner results. Each Visit method calls its empty On-hook before
 * descending. Subclasses can override hooks to act on nodes in parent-before-child order, or
 * override Visit methods to change how the tree is traversed.
 */
namespace BelroDor.AzureDevOps.PublishTestResults.Loaders
{
	public abstract class LocalTestRunVisitor
    {
        protected virtual void VisitLocalTestRun(LocalTestRun localTestRun)
        {
            OnVisitLocalTestRun(localTestRun);
            foreach (var testDefinition in localTestRun.TestDefinitions)
                VisitTestRunUnitTestDefinition(testDefinition);
        }

        protected virtual void OnVisitLocalTestRun(LocalTestRun localTestRun)
        {
        }

        protected virtual void VisitTestRunUnitTestDefinition(TestRunTestDefinition testDefinition)
        {
            OnVisitTestRunUnitTestDefinition(testDefinition);
            foreach (var testResult in testDefinition.Results)
                VisitTestRunUnitTestResult(testResult, false);
        }

        protected virtual void OnVisitTestRunUnitTestDefinition(TestRunTestDefinition testDefinition)
        {
        }

        protected virtual void VisitTestRunUnitTestResult(TestRunTestResult testRunTestResult, bool isInner)
        {
            OnVisitTestRunUnitTestResult(testRunTestResult, isInner);
            // Inner results recurse with isInner true, so nesting of any depth is reached; only
            // the top-level results of a definition get false.
            foreach (var innerResult in testRunTestResult.InnerResults)
                VisitTestRunUnitTestResult(innerResult, true);
        }

        protected virtual void OnVisitTestRunUnitTestResult(TestRunTestResult testRunTestResult, bool isInner)
        {
        }
    }
}
