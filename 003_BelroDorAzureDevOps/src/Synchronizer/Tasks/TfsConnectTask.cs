/*
 * Connects to the Azure DevOps project. The new connector is registered in the object container,
 * and also under ITfsServiceProvider when it implements that interface. It is stored on the
 * context as well, so later tasks can reach it. Interactive credentials are installed first, and
 * only on Windows under .NET Framework. A connection failure returns FailedAndQuit, which stops
 * the run.
 */
using BoDi;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;
using Microsoft.VisualStudio.Services.Client.Interactive;
using BelroDor.AzureDevOps.Synchronizer.Utils;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks
{
    [BelroDorTask(TaskBlock.ConnectTfs)]
    public class TfsConnectTask : BelroDorTaskBase
    {
        readonly ITfsConnectorFactory _tfsConnectorFactory;

        public TfsConnectTask(ITfsConnectorFactory tfsConnectorFactory)
        {
            _tfsConnectorFactory = tfsConnectorFactory;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Connecting to Azure DevOps project " + context.Settings.TfsProjectUrl + "...");

            // Set before CreateTfsConnector so that the provider is already in place when the
            // connector is built.
            InitializeInteractiveAuthentication();

            try
            {
                var newTfsConnector = _tfsConnectorFactory.CreateTfsConnector();
                // Registered under the type CreateTfsConnector returns, so components resolved
                // later from the container get this instance.
                context.ObjectContainer.RegisterInstanceAs(newTfsConnector);

                var serviceProvider = newTfsConnector as ITfsServiceProvider;
                // This second registration hands the same object to anything that depends on
                // ITfsServiceProvider.
                if (serviceProvider != null)                    
                    context.ObjectContainer.RegisterInstanceAs(serviceProvider);

                context.TfsConnector = newTfsConnector;
            }
            catch (BelroDorException e)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Connection or authentication to server failed.", TraceHighlight.Error, e);
                // Unlike an invalid feature file, a failed connection ends the whole run.
                return TaskResult.FailedAndQuit;
            }

            context.Tracer.TraceTaskDoneMessage(this, "Done.", TraceHighlight.Success);
            return TaskResult.Completed;
        }

        public static bool IsInteractiveAuthenticationSupported()
        {
            // For example, Windows under .NET Framework gives true, while Linux or .NET Core gives
            // false.
            return PlatformHelper.IsRunningOnWindows() && !PlatformHelper.IsRunningOnDotNetCore();
        }

        private void InitializeInteractiveAuthentication()
        {
            if(!IsInteractiveAuthenticationSupported())
                return;

            // This is a static property, so the provider applies to every connector created
            // afterwards in the process.
            TfsConnector.InteractiveCredentialsProvider = new TfsIntegration.TfsInteractiveCredentialsProvider();
        }
    }
}
