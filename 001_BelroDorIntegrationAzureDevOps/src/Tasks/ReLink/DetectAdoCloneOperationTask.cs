/*
 * Decides which clone operation the re-link uses and stores it in ReLinkContext.CloneOperationId
 * for LoadAdoCloneOperationTask. A CloneOpId from the re-link configuration takes priority.
 * Without it, the task loads the configured remote test suite with its tests and takes the first
 * test case. It then asks AdoCloneManager for the clone operations linked from that test case.
 * Exactly one result is accepted. A missing suite, an empty suite, no linked operation or several
 * linked operations each fail with their own error code.
 */
using BelroDor.Configuration;
using BelroDor.IntegrationInfrastructure;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Utils;
using BelroDor.Integration.AzureDevOps.TestPlans;
using System.Linq;
using BelroDor.Tracing;

namespace BelroDor.Integration.AzureDevOps.Tasks.ReLink
{
    [BelroDorTaskAttribute(TaskExecutionPhase.PostInitializationPrepareAndCheck, OnDemandResolved = true)]
    public class DetectAdoCloneOperationTask : BelroDorTaskBase
    {
        private readonly ReLinkContext _reLinkContext;
        private readonly AdoCloneManager _adoCloneManager;
        private readonly AdoTestSuiteManager _testSuiteManager;
        private readonly IAdoConnection _adoConnection;

        public DetectAdoCloneOperationTask(
            ReLinkContext reLinkContext,
            AdoCloneManager adoCloneManager,
            IAdoConnection adoConnection,
            AdoTestSuiteManager testSuiteManager)
        {
            _reLinkContext = reLinkContext;
            _adoCloneManager = adoCloneManager;
            _adoConnection = adoConnection;
            _testSuiteManager = testSuiteManager;
        }

        public override TaskResult Perform(CommandContext context)
        {
            // When CloneOpId yields no identifier this returns null, and the code falls through to
            // detection from the remote suite.
            var cloneOperationId = CloneOperationIdentifier.Factory.CreateExistingFromNumericIdOrNull(context.Settings.Configuration.ReLink.CloneOpId);
            // An explicit id skips every ADO query and all tracing; it is stored without checking
            // that it exists.
            if (cloneOperationId != null)
            {
                _reLinkContext.CloneOperationId = cloneOperationId;
                return TaskResult.Success;
            }

            try
            {
                context.Tracer.TraceTaskStartMessage(this, "Detecting Clone Operation...");

                TestSuiteConfiguration testSuiteConfig = context.Settings.Configuration.Remote.Scope.TestSuite;
                if (testSuiteConfig == null)
                {
                    context.Tracer.TraceTaskDoneWithError(this, ErrorCode.CLONE_OP_CANNOT_BE_DETECTED_BECAUSE_THERE_IS_NO_REMOTE_TEST_SUITE, "Clone Operation cannot be detected because there is no remote Test Suite specified ('remote/scope/testSuite' section in the configuration file). In order to use this command you should specify the Clone Operation ID explicitly using the --cloneOpId command line option or make sure the remote suite is configured and synchronized.");
                    return TaskResult.Fail;
                }

                // The tests are requested here because the next check and the first-test-case
                // lookup read TestCaseIds.
                TestSuiteSynchronizer testSuite = _testSuiteManager.GetTestSuite(testSuiteConfig, withTests: true);
                if (testSuite.TestSuite.TestCaseIds.Count == 0)
                {
                    context.Tracer.TraceTaskDoneWithError(this, ErrorCode.CLONE_OP_CANNOT_BE_DETECTED_BECAUSE_TEST_SUITE_HAS_NO_TEST_CASES, $"Clone Operation cannot be detected because the configured Test Suite '{testSuite.Title}' has no Test Cases. In order to use this command you should specify the Clone Operation ID explicitly using the --cloneOpId command line option or make sure the remote suite is configured and synchronized.");
                    return TaskResult.Fail;
                }

                // Only the first Test Case of the suite is inspected; the clone links of the
                // others are never queried.
                TestCaseIdentifier testCaseId = TestCaseIdentifier.CreateExistingFromNumericId(testSuite.TestSuite.TestCaseIds[0]);

                context.Tracer.LogVerbose($"Detecting Clone Operations from the links of Test Case #{testCaseId}...");
                var cloneOpIds = _adoCloneManager.GetCloneOperationsFromTestCase(testCaseId);
                if (cloneOpIds.Length == 0)
                {
                    context.Tracer.TraceTaskDoneWithError(this, ErrorCode.CLONE_OP_CANNOT_BE_DETECTED_BECAUSE_FIRST_TEST_CASE_HAS_NO_LINK_TO_CLONE, $"Clone Operation could not be detected because the first Test Case (#{testCaseId}) did not have any link to a clone. Please check if the Clone Operation has been performed successfully. You can also specify the Clone Operation ID explicitly using the --cloneOpId command line option.");
                    return TaskResult.Fail;
                }

                // The task does not pick one of several results. For example, if the first Test
                // Case links to operations #7 and #9, it lists "#7, #9" and fails, asking for
                // --cloneOpId.
                if (cloneOpIds.Length > 1)
                {
                    context.Tracer.TraceInformation("Clone Operations detected: " + string.Join(", ", cloneOpIds.Select(id => $"#{id}")));
                    context.Tracer.TraceTaskDoneWithError(this, ErrorCode.MULTIPLE_CLONE_OPERATIONS_DETECTED_PLEASE_SPECIFY_CLONING_ID, "Multiple Clone Operations detected. Please specify the ID of the Clone Operation you would like to use in the --cloneOpId command line option. You can assess the impact of re-linking the scenarios with the selected clone operation by specifying the --dryRun option additionally.");
                    return TaskResult.Fail;
                }

                _reLinkContext.CloneOperationId = cloneOpIds[0];
                return TaskResult.Success;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", ex);
                return TaskResult.Fail;
            }
        }
    }
}
