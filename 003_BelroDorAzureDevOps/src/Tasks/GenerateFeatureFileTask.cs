/*
 * Generates SpecFlow code-behind for feature files: for this task's own source file and, through
 * the internal static helpers, for files that CreateScenariosFromTestCasesTask creates. Generation
 * happens only in a SpecFlow project, and only when it is configured or detected from an existing
 * code-behind file. The generator is created lazily and stored in context.FeatureFileGenerator, so
 * the files in a run share one instance until DisposeContextResourcesTask disposes it. The
 * generator folder is likewise detected once and kept in the settings.
 */
using System;
using System.IO;
using System.Linq;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Projects;
using BelroDor.AzureDevOps.SpecFlow;
using BelroDor.AzureDevOps.SpecFlow.Generator;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Tasks
{
    [BelroDorTask(3)]
    public class GenerateFeatureFileTask : BelroDorTaskBase
    {
        private readonly ISourceFile _sourceFile;

        public GenerateFeatureFileTask(ISourceFile sourceFile)
        {
            _sourceFile = sourceFile;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            try
            {
                // Runs only when the container has an updater and either the container was updated
                // in this run or generation is forced in the tool settings.
                if (context.LocalTestCaseContainer.Updater!=null)
                {
                    if (context.LocalTestCaseContainerUpdated || context.Settings.Configuration.ToolSettings.ForceFeatureFileGeneration)
                    {
                        GenerateFeatureFileIfNeeded(context, _sourceFile, this, isNewFile: false);
                    }
                }

                return TaskResult.Completed;
            }
            catch (Exception ex) when (EventTracker.IsNormalError(ex))
            {
                // Exceptions that EventTracker does not count as normal are not caught here and
                // propagate.
                context.Tracer.TraceTaskStartMessage(this, "Generating feature file code-behind...");
                context.Tracer.TraceTaskDoneMessage(this, $"Failed.", TraceHighlight.Error, ex);
                return TaskResult.FailedAndContinue;
            }
        }

        internal static void GenerateFeatureFileIfNeeded(SynchronizationContext context, ISourceFile sourceFile, IBelroDorTask task, bool isNewFile)
        {
            if (IsDesignTimeGenerationEnabledForFeatureFile(context, sourceFile, isNewFile))
            {
                // Prepare the feature file generator - if needed
                EnsureFeatureFileGenerator(context);
                EnsureSpecFlowGeneratorFolder(context);

                context.FeatureFileGenerator.GenerateFeatureFile(sourceFile);
            }
            else
            {
                context.Tracer.LogVerbose($"Design-time file generation is not enabled for file '{sourceFile.ProjectRelativePath}'");
            }
        }

        internal static bool IsDesignTimeGenerationEnabledForFeatureFile(SynchronizationContext context, ISourceFile sourceFile, bool isNewFile)
        {
            if (!context.BddProject.IsSpecFlowProject())
                return false;

            // An explicit configuration value decides the outcome before any file check.
            if (context.Settings.Configuration.SpecFlow.GenerateFeatureFileCodeBehinds != null)
            {
                return context.Settings.Configuration.SpecFlow.GenerateFeatureFileCodeBehinds.Value;
            }

            // For a new file, the project's first existing local container file stands in. If
            // there is none, generation is off.
            if (isNewFile)
            {
                var existingTestCaseContainerFile = context.BddProject.LocalTestContainerFiles.FirstOrDefault();
                if (existingTestCaseContainerFile == null)
                {
                    return false;
                }

                sourceFile = existingTestCaseContainerFile;
            }

            var dotNetSourceFile = sourceFile as DotNetProjectSourceFile;
            // Only .NET project source files with SpecFlow design-time generation turned on
            // qualify.
            if (dotNetSourceFile == null || !dotNetSourceFile.HasSpecFlowDesignTimeGeneration())
                return false;

            var dotNetBddProject = context.BddProject.AsSpecFlowProjectForSynchronizingAutomation();
            // For example, "Features/Login.feature" with a code extension of ".cs" checks for
            // "Features/Login.feature.cs" under the project folder.
            string codeBehindProjectRelativePath = dotNetSourceFile.ProjectRelativePath + dotNetBddProject.CodeExtension;
            // check whether design-time generated file exists
            return File.Exists(Path.Combine(dotNetBddProject.ProjectFolder, codeBehindProjectRelativePath));
        }

        private static void EnsureSpecFlowGeneratorFolder(SynchronizationContext context)
        {
            // A folder that is already set is kept. A detected folder is written back into the
            // settings, so later calls skip detection. A null result leaves it unset, and
            // detection runs again on the next call.
            if (context.Settings.AsSyncSettings().SpecFlowGeneratorFolder != null)
                return;

            string specFlowGeneratorFolder = SpecFlowGeneratorFolderDetector.DetectSpecFlowGeneratorFolder(context.Settings.AsSyncSettings(), context.Tracer.AsBelroDorTracer());
            if (specFlowGeneratorFolder != null)
            {
                context.Tracer.LogVerbose("SpecFlow generator detected at " + specFlowGeneratorFolder);

                context.Settings.AsSyncSettings().SpecFlowGeneratorFolder = specFlowGeneratorFolder;
            }
        }

        private static void EnsureFeatureFileGenerator(SynchronizationContext context)
        {
            if (context.FeatureFileGenerator != null)
                return;

            context.FeatureFileGenerator = CreateFeatureFileGenerator(context);
        }

        private static IFeatureFileGenerator CreateFeatureFileGenerator(SynchronizationContext context)
        {
            // Falls back to the current directory when the assembly location has no directory
            // part.
            string assemblyLocation = Path.GetDirectoryName(typeof(GenerateFeatureFileTask).Assembly.Location) ??
                                      Directory.GetCurrentDirectory();
            string connectorsFolder = Path.Combine(assemblyLocation, "Connectors");
            bool connectorsFolderInstalled = Directory.Exists(connectorsFolder);
            // A "Connectors" folder beside the assembly selects the working generator. Without it,
            // a not-supported generator is returned instead of throwing.
            if (connectorsFolderInstalled)
            {
                return new DeveroomFeatureFileGenerator(context.Tracer.AsBelroDorTracer(), context.Settings.AsSyncSettings(), context.BddProject.AsSpecFlowProjectForSynchronizingAutomation());
            }

            return new NotSupportedFeatureFileGenerator(context.Tracer);
        }
    }
}
