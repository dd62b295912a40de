/*
 * Bundles one local test case with its sync context as the arguments an analyzer receives. The
 * synchronization context goes to the ServiceArgs base, and the container is read through the sync
 * context on each access rather than stored.
 */
using BelroDor.AzureDevOps.Expressions;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Plugins;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Analyzing
{
    public class LocalTestCaseAnalyzerArgs : ServiceArgs
    {
        public ILocalTestCase LocalTestCase { get; }
        public ITestCaseSyncContext TestCaseSyncContext { get; }
        public ILocalTestCaseContainer LocalTestCaseContainer => TestCaseSyncContext.LocalTestCaseContainer;

        public LocalTestCaseAnalyzerArgs(ILocalTestCase localTestCase, ITestCaseSyncContext testCaseSyncContext) : base(testCaseSyncContext.SynchronizationContext)
        {
            LocalTestCase = localTestCase;
            TestCaseSyncContext = testCaseSyncContext;
        }

        public override string GetDescription()
        {
            // A test case named Login gives the text "local test case 'Login'".
            return "local test case '" + LocalTestCase.Name + "'";
        }
    }
}
