/*
 * Runs the configuration upgrade wizard and maps its known exceptions to results. A missing
 * interactive session and a wizard failure end with FailedAndQuit, and user cancellation ends with
 * Cancelled. License telemetry is recorded after each of these outcomes; any other exception
 * leaves Perform before that point.
 */
using BelroDor.Configuration.Wizards;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Tasks.UpgradeConfig
{
    [BelroDorTask(TaskExecutionOrder.Explicit)]
    public class UpgradeConfigTask : BelroDorTaskBase
    {
        private ConfigUpgradeWizard _wizard;

        public override TaskResult Perform(CommandContext context)
        {
            // Stays Completed when the wizard returns normally.
            TaskResult result = TaskResult.Completed;

            try
            {
                _wizard.ConfigUpgrade(context);
            }
            catch (UserInteractiveSessionRequiredException)
            {
                // The wizard needs an interactive console, so redirected input or output ends up
                // here.
                context.Tracer.TraceTaskDoneWithError(this, ErrorCode.WizardOnlyForInteractiveClient, "The upgrade command requires an interactive client. Make sure you do not redirect standard input and output for this operation. When using BelroDor from Docker, please specify the '-it' options for 'docker run'.");
                result = TaskResult.FailedAndQuit;
            }
            catch (UserInputCancelledException)
            {
                context.Tracer.TraceTaskDoneMessage(this, $"Config upgrade cancelled.", TraceHighlight.Warning);
                result = TaskResult.Cancelled;
            }
            catch (ConfigWizardFailedException ex)
            {
                context.Tracer.TraceTaskDoneWithError(this, $"Config upgrade failed.", ex);
                result = TaskResult.FailedAndQuit;
            }

            TelemetryServiceEvents.TrackLicenseCommand(TelemetryService.Instance, context.SummaryAggregator);

            return result;
        }
    }
}
