/*
 * Puts a feature-file generator on the context: a real generator when the loaded project is a
 * SpecFlow project and local changes are allowed, otherwise a null generator, so
 * context.FeatureFileGenerator is set either way. The static helpers are also called by other
 * tasks before they generate code-behind.
 */
using BelroDor.AzureDevOps.Synchronizer.Projects;
using BelroDor.AzureDevOps.Synchronizer.SpecFlow;
using BelroDor.AzureDevOps.Synchronizer.SpecFlow.Generator;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks
{
    [BelroDorTask(level: 2)]
    public class CreateFeatureFileGeneratorTask : BelroDorTaskBase
    {
        public override TaskResult Perform(SynchronizationContext context)
        {
            context.FeatureFileGenerator = CreateFeatureFileGenerator(context);
            return TaskResult.Completed;
        }

        private IFeatureFileGenerator CreateFeatureFileGenerator(SynchronizationContext context)
        {
            if (IsGeneratorNeeded(context))
                return new DeveroomFeatureFileGenerator(context.Tracer, context.Settings, context.BddProject.AsSpecFlowProjectForSynchronizingAutomation());

            return new NullFeatureFileGenerator();
        }

        public static bool IsGeneratorNeeded(SynchronizationContext context)
        {
            // Needs context.BddProject loaded already; CreateScenariosFromTestCasesTask calls this
            // too, so both decide the same way whether generation happens.
            return context.BddProject.IsSpecFlowProject && !context.Settings.DisableLocalChanges;
        }

        /// <summary>
        /// Detects the generator folder and keeps it in settings; a folder already set returns at
        /// once, and a failed detection (null) leaves settings unchanged, so detection runs again
        /// on the next call.
        /// </summary>
        public static void EnsureSpecFlowGeneratorFolder(SynchronizationContext context, IBelroDorTask task)
        {
            if (context.Settings.SpecFlowGeneratorFolder != null)
                return;

            string specFlowGeneratorFolder = SpecFlowGeneratorFolderDetector.DetectSpecFlowGeneratorFolder(context.Settings, context.Tracer);
            if (specFlowGeneratorFolder != null)
            {
                context.Tracer.LogDebug("SpecFlow generator detected at " + specFlowGeneratorFolder);
                context.Settings.SpecFlowGeneratorFolder = specFlowGeneratorFolder;
            }
        }
    }
}
