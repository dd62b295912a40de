/*
 * Finds the clone operation the re-link command will work with and stores it in the shared
 * ReLinkContext. Servers at or below Azure DevOps Server 2019 are refused first, then an
 * explicitly configured clone operation ID is used if there is one. Otherwise the configured
 * remote test suite is loaded, its first test case is taken, and TfsCloneManager returns the clone
 * operations linked to that case; exactly one must come back. Every other outcome traces an error
 * and returns FailedAndQuit without setting ReLinkContext.CloneOperationId.
 */
using System.Linq;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.TfsIntegration;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks.ReLink
{
    [BelroDorTask(level: 2, OnDemandResolved = true)]
    public class DetectAdoCloneOperationTask : BelroDorTaskBase
    {
        private readonly ReLinkContext _reLinkContext;
        private readonly TfsCloneManager _tfsCloneManager;
        private readonly TestCaseManager _testCaseManager;
        private readonly ITfsServiceProvider _tfsServiceProvider;

        public DetectAdoCloneOperationTask(ReLinkContext reLinkContext, TfsCloneManager tfsCloneManager, TestCaseManager testCaseManager, ITfsServiceProvider tfsServiceProvider)
        {
            _reLinkContext = reLinkContext;
            _tfsCloneManager = tfsCloneManager;
            _testCaseManager = testCaseManager;
            _tfsServiceProvider = tfsServiceProvider;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            var adoConnection = _tfsServiceProvider.AsAdoConnection();
            // The version check comes before the explicit ID, so even a given --cloneOpId is
            // refused on a 2019 or older server.
            if (adoConnection.ServerVersion <= TfsServerVersion.Server2019)
            {
                context.Tracer.TraceTaskDoneMessage(this, $"The re-link command is not available for Azure DevOps Server 2019 or earlier versions.",
                    TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }

            // When this yields an identifier, detection is skipped entirely: no suite is read and
            // no start message is traced.
            var cloneOpId = CloneOperationIdentifier.Factory.CreateExistingFromNumericIdOrNull(context.Settings.Configuration.ReLink.CloneOpId);
            if (cloneOpId != null)
            {
                _reLinkContext.CloneOperationId = cloneOpId;
                return TaskResult.Completed;
            }

            // Only this block is guarded; a BelroDorException from the connection or the
            // explicit-ID lookup above is not handled by the catch below.
            try
            {
                context.Tracer.TraceTaskStartMessage(this, "Detecting Clone Operation...");

                var remoteTestSuite = context.Settings.Configuration.Remote.TestSuite;
                if (remoteTestSuite == null)
                {
                    context.Tracer.TraceTaskDoneMessage(this, "Clone Operation cannot be detected because there is no remote Test Suite specified ('remote/testSuite' section"+
                        " in the configuration file). In order to use this command you should specify the Clone Operation ID explicitly using the --cloneOpId command line option or" +
                        " make sure the remote suite is configured and synchronized.", TraceHighlight.Error);
                    return TaskResult.FailedAndQuit;
                }

                var remoteTestSuiteSynchronizer = _testCaseManager.GetTestSuite(remoteTestSuite, false, true);
                // An empty suite leaves no test case whose links could be inspected, so detection
                // cannot continue.
                if (remoteTestSuiteSynchronizer.TestSuite.TestCaseIds.Count == 0)
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"Clone Operation cannot be detected because the configured Test Suite "+
                                                              $"'{remoteTestSuiteSynchronizer.Title}' has no Test Cases. In order to use this command you should specify the"+
                                                              $" Clone Operation ID explicitly using the --cloneOpId command line option or make sure the remote suite is configured and synchronized.", 
                        TraceHighlight.Error);
                    return TaskResult.FailedAndQuit;
                }

                // Detection relies on this first test case alone; the other test cases in the
                // suite are not consulted.
                var firstTestCaseId = TestCaseIdentifier.CreateExistingFromNumericId(remoteTestSuiteSynchronizer.TestSuite.TestCaseIds[0]);
                context.Tracer.LogVerbose($"Detecting Clone Operations from the links of Test Case #{firstTestCaseId}...");

                var cloneOperations = _tfsCloneManager.GetCloneOperationsFromTestCase(firstTestCaseId);
                // No clone link on the first test case means there is nothing to choose from.
                if (cloneOperations.Length == 0)
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"Clone Operation could not be detected because the first Test Case (#{firstTestCaseId}) did not have any link to a clone. Please check if the Clone Operation has been performed successfully. You can also specify the Clone Operation ID explicitly using the --cloneOpId command line option.",
                        TraceHighlight.Error);
                    return TaskResult.FailedAndQuit;
                }

                // Several candidates are ambiguous, so their IDs are traced for the user to pick
                // one with --cloneOpId, and the task stops instead of choosing.
                if (cloneOperations.Length > 1)
                {
                    context.Tracer.TraceInformation("Clone Operations detected: " +
                                                    string.Join(", ",
                                                        cloneOperations.Select(id => $"#{id}")));

                    context.Tracer.TraceTaskDoneMessage(this, $"Multiple Clone Operations detected. Please specify the ID of the Clone Operation you would like to use in the --cloneOpId command line option. You can assess the impact of re-linking the scenarios with the selected clone operation by specifying the --dryRun option additionally.",
                         TraceHighlight.Error);
                    return TaskResult.FailedAndQuit;
                }

                // Exactly one candidate remains, and it is stored the same way as an explicit ID.
                _reLinkContext.CloneOperationId = cloneOperations[0];
                return TaskResult.Completed;
            }
            catch (BelroDorException ex)
            {
                // Any BelroDorException during detection ends the whole run, not only this task.
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Error, ex);
                return TaskResult.FailedAndQuit;
            }
        }
    }
}
