/*
 * A level-2 task that runs the config initializer wizard and turns its known failures into task
 * results. A missing interactive session or a wizard failure traces an error and gives
 * FailedAndQuit. A user cancel traces a warning and gives Cancelled. License-command telemetry is
 * tracked after any of these outcomes, then the result is returned. Other exceptions are not
 * caught, so they leave Perform before the telemetry call.
 */
using BelroDor.Configuration.Wizards;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Tasks.InitializeConfig
{
    [BelroDorTask(2)]
    public class InitializeConfigTask : BelroDorTaskBase
    {
        private readonly ConfigInitializerWizard _configInitializerWizard;

        public InitializeConfigTask(ConfigInitializerWizard configInitializerWizard)
        {
            _configInitializerWizard = configInitializerWizard;
        }

        public override TaskResult Perform(CommandContext context)
        {
            // Stays Completed only when the wizard returns without throwing.
            var result = TaskResult.Completed;
            try
            {
                _configInitializerWizard.InitializeConfig(context);
            }
            catch (UserInteractiveSessionRequiredException)
            {
                context.Tracer.TraceTaskDoneWithError(this, ErrorCode.UserInteractiveSessionRequiredForInitialization, "The init command requires an interactive client. Make sure you do not redirect standard input and output for this operation. When using BelroDor from Docker, please specify the '-it' options for 'docker run'.");
                result = TaskResult.FailedAndQuit;
            }
            catch (UserInputCancelledException)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Config initialization cancelled.", TraceHighlight.Warning);
                result = TaskResult.Cancelled;

            }
            catch (ConfigWizardFailedException ex)
            {
                // The wizard's own error code is reported, with a generic message.
                context.Tracer.TraceTaskDoneWithError(this, ex.ErrorCode, "Config initialization failed.");
                result = TaskResult.FailedAndQuit;
            }

            TelemetryServiceEvents.TrackLicenseCommand(TelemetryService.Instance, context.SummaryAggregator);
            return result;
        }
    }
}
