/*
 * Walks a LocalTestRun depth-first: each Visit method calls its On hook for the node first and
 * then visits its children. Subclasses override the empty On hooks to act on nodes and override
 * the Visit methods only to change the traversal.
 */
namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults
{
    public abstract class LocalTestRunVisitor
    {
        protected virtual void VisitLocalTestRun(LocalTestRun localTestRun)
        {
            OnVisitLocalTestRun(localTestRun);
            foreach (var testDefinition in localTestRun.TestDefinitions)
            {
                VisitTestRunUnitTestDefinition(testDefinition);
            }
        }

        protected virtual void OnVisitLocalTestRun(LocalTestRun localTestRun)
        {
        }

        protected virtual void VisitTestRunUnitTestDefinition(TestRunUnitTestDefinition testDefinition)
        {
            OnVisitTestRunUnitTestDefinition(testDefinition);
            foreach (var testRunUnitTestResult in testDefinition.Results)
            {
                // A result counts as primary when its ExecutionId equals the definition's
                // PrimaryExecutionId; results at this level are never inner.
                var isPrimary = testRunUnitTestResult.ExecutionId == testDefinition.PrimaryExecutionId;
                VisitTestRunUnitTestResult(testRunUnitTestResult, isPrimary, false);
            }
        }

        protected virtual void OnVisitTestRunUnitTestDefinition(TestRunUnitTestDefinition testDefinition)
        {

        }

        protected virtual void VisitTestRunUnitTestResult(TestRunUnitTestResult testRunUnitTestResult, bool isPrimary, bool isInner)
        {
            OnVisitTestRunUnitTestResult(testRunUnitTestResult, isPrimary, isInner);
            foreach (var innerResult in testRunUnitTestResult.InnerResults)
            {
                // Inner results recurse to any depth and are always passed as inner and not
                // primary, even when their id equals the primary one.
                VisitTestRunUnitTestResult(innerResult, false, true);
            }
        }

        protected virtual void OnVisitTestRunUnitTestResult(TestRunUnitTestResult testRunUnitTestResult, bool isPrimary, bool isInner)
        {
        }
    }
}
