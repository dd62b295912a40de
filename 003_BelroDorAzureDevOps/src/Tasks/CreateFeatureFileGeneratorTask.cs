/*
 * Runs as a task marked BelroDorTask(2) and stores a feature-file generator on the synchronization
 * context. Projects that need generation get null here, and all other projects get a no-op
 * generator. IsGeneratorNeeded and EnsureSpecFlowGeneratorFolder are public static and use only
 * the context they are given. The folder helper fills in the SpecFlow generator folder in the sync
 * settings when none is set.
 */
using BelroDor.AzureDevOps.SpecFlow;
using BelroDor.AzureDevOps.SpecFlow.Generator;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.Tasks
{
    [BelroDorTask(2)]
    public class CreateFeatureFileGeneratorTask : BelroDorTaskBase
    {
        public override TaskResult Perform(SynchronizationContext context)
        {
            context.FeatureFileGenerator = CreateFeatureFileGenerator(context);

            return TaskResult.Completed;
        }

        private IFeatureFileGenerator CreateFeatureFileGenerator(SynchronizationContext context)
        {
            // A project that needs generation gets its generator created later, on demand.
            if (IsGeneratorNeeded(context))
                return null;

            return new NullFeatureFileGenerator();
        }

        public static bool IsGeneratorNeeded(SynchronizationContext context)
        {
            // Generation is needed only for a SpecFlow project whose settings leave local changes
            // enabled. If either condition fails, the result is false and the no-op generator is
            // used.
            return context.BddProject.IsSpecFlowProject() && !context.Settings.DisableLocalChanges;
        }

        public static void EnsureSpecFlowGeneratorFolder(SynchronizationContext context, IBelroDorTask task)
        {
            // A folder already set in the settings is kept, and detection runs only when the
            // setting is null.
            if (context.Settings.AsSyncSettings().SpecFlowGeneratorFolder != null)
                return;
           
            var foundGeneratorFolder = SpecFlowGeneratorFolderDetector.DetectSpecFlowGeneratorFolder(context.Settings.AsSyncSettings(), context.Tracer.AsBelroDorTracer());
            // When detection finds nothing, the setting stays null and nothing is logged.
            if (foundGeneratorFolder != null)
            {
                context.Tracer.LogVerbose("SpecFlow generator detected at " + foundGeneratorFolder);
                context.Settings.AsSyncSettings().SpecFlowGeneratorFolder = foundGeneratorFolder;
            }
        }
    }
}
