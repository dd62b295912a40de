/*
 * Base for walking a LocalTestRun depth-first. The run hook is called first. After that, each
 * result's hook is called before the visitor goes down into that result's InnerResults. Top-level
 * results are passed with isInner false and nested ones with true. Subclasses override the On*
 * hooks and keep any state they need between calls.
 */
namespace BelroDor.PublishTestResults.Loaders
{
    public abstract class LocalTestRunVisitor
    {
        protected virtual void VisitLocalTestRun(LocalTestRun localTestRun)
        {
            OnVisitLocalTestRun(localTestRun);

            foreach (var localTestResult in localTestRun.TestResults)
            {
                VisitLocalTestResult(localTestResult, false);
            }
        }

        protected virtual void OnVisitLocalTestRun(LocalTestRun localTestRun)
        {
        }

        protected virtual void VisitLocalTestResult(LocalTestResult localTestResult, bool isInner)
        {
            OnVisitLocalTestResult(localTestResult, isInner);

            // InnerResults must not be null, because foreach over null throws.
            foreach (var localInnerResult in localTestResult.InnerResults)
            {
                VisitLocalTestResult(localInnerResult, true);
            }
        }

        protected virtual void OnVisitLocalTestResult(LocalTestResult localTestResult, bool isInner)
        {
        }
    }
}
