/*
 * Fills a BoDi ObjectContainer with the application's default services, binding each abstraction
 * to the concrete type the container builds when it is resolved. SynchronizationEngine.Initialize
 * runs this before any customization callback, so those callbacks act on a container that already
 * holds these defaults.
 */
using BoDi;
using BelroDor.AzureDevOps.SpecFlow;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Tasks.ReLink;
using BelroDor.AzureDevOps.TfsIntegration;
using BelroDor.AzureDevOps.TfsIntegration.Diff;
using BelroDor.AzureDevOps.Analyzing;

namespace BelroDor.AzureDevOps
{
    public static class DependencyManager
    {
        public static void ConfigureContainer(ObjectContainer container)
        {
            container.RegisterTypeAs<BelroDorTracer, IBelroDorTracer>();
            container.RegisterTypeAs<SyncSettings, ISyncSettings>();

            // Here a concrete type is bound to a base type rather than to an interface.
            container.RegisterTypeAs<Plugins.PluginServiceRegistryImplementation, Plugins.PluginServiceRegistry>();
            container.RegisterTypeAs<SynchronizationContext, ISynchronizationContext>();
            container.RegisterTypeAs<SimpleTestMethodLocator, ITestMethodLocator>();

            container.RegisterTypeAs<ConsoleTraceListener, ITraceListener>();
            container.RegisterTypeAs<InteractiveConsole, IConsole>();
            container.RegisterTypeAs<ConsoleConflictResolver, IConflictResolver>();
            container.RegisterTypeAs<ConsolePasswordHelper, IPasswordHelper>();

            container.RegisterTypeAs<CheckConfigurationTask, ICheckConfigurationTask>();
            container.RegisterTypeAs<TestCaseManager, TestCaseManager>();
            container.RegisterTypeAs<StdInReader, IStdInReader>();

            container.RegisterTypeAs<TagServices, ITagServices>();
            container.RegisterTypeAs<TestCaseSyncHashCalculator, ITestCaseSyncHashCalculator>();
            // The test plan client is built by a factory at resolve time from whatever
            // ITfsServiceProvider resolves to, so a provider has to be registered before anything
            // asks for that client.
            container.RegisterFactoryAs(c => c.Resolve<ITfsServiceProvider>().GetTestPlanHttpClient());

            container.RegisterTypeAs<BelroDorConfigFileWriterProvider, IBelroDorConfigFileWriterProvider>();
        }
    }
}
