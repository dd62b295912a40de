/*
 * Generates a SpecFlow feature-file code-behind for one source file. Generation runs only when the
 * local test case container has an updater and was updated, or when forced by tool settings.
 * Perform hands the work to the static GenerateFeatureFileIfNeeded, which other code can call
 * directly with isNewFile set. A chain of checks decides whether design-time generation applies.
 * The generator is created lazily and kept on the SynchronizationContext. The SpecFlow generator
 * folder is detected once and stored in the sync settings, so later calls reuse both. Errors that
 * IsNormalError accepts are traced, and the task reports FailedAndContinue instead of stopping the
 * run.
 */
using System;
using System.IO;
using System.Linq;
using BelroDor.Projects;
using BelroDor.Synchronization;
using BelroDor.SpecFlow;
using BelroDor.SpecFlow.Generator;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Tasks
{
    [BelroDorTask(ParallelizableTasksOrder.GenerateFeatureFile)]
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
                // Without an updater nothing is generated, but the task still reports Completed.
                if (context.LocalTestCaseContainer.Updater != null)
                {
                    if (context.LocalTestCaseContainerUpdated ||
                        context.Settings.Configuration.ToolSettings.ForceFeatureFileGeneration)
                    {
                        GenerateFeatureFileIfNeeded(context, _sourceFile, this, false);
                    }
                }

                return TaskResult.Completed;
            }
            catch (Exception ex) when (ex.IsNormalError())
            {
                // The start message is written only on failure, right before the error, and
                // FailedAndContinue lets the remaining tasks run.
                context.Tracer.TraceTaskStartMessage(this, $"Generating feature file code-behind...");
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", ex);
                return TaskResult.FailedAndContinue;
            }
        }

        /// <summary>
        /// Generate the feature file for the specified source file, if the design-time generation is enabled
        /// for the file.
        /// </summary>
        internal static void GenerateFeatureFileIfNeeded(
            SynchronizationContext context,
            ISourceFile sourceFile,
            IBelroDorTask task,
            bool isNewFile)
        {
            // Both ensure steps finish before generation starts, and each does nothing once its
            // value is already set.
            if (IsDesignTimeGenerationEnabledForFeatureFile(context, sourceFile, isNewFile))
            {
                EnsureFeatureFileGenerator(context);
                EnsureSpecFlowGeneratorFolder(context);

                context.FeatureFileGenerator.GenerateFeatureFile(sourceFile);
            }
            else
            {
                context.Tracer.LogVerbose($"Design-time file generation is not enabled for file '{sourceFile.ProjectRelativePath}'");
            }
        }

        /// <summary>
        /// The checks run in order and the first decisive one wins. A non-SpecFlow project gives
        /// false. An explicit GenerateFeatureFileCodeBehinds setting overrides everything else. For
        /// a new file, the first local test container file is judged instead. The file must be a
        /// DotNetProjectSourceFile with design-time generation. Finally, the code-behind must
        /// already exist on disk. For example, "Features/Login.feature" with a CodeExtension of
        /// ".cs" checks for "&lt;ProjectFolder&gt;/Features/Login.feature.cs".
        /// </summary>
        internal static bool IsDesignTimeGenerationEnabledForFeatureFile(SynchronizationContext context, ISourceFile? sourceFile, bool isNewFile)
        {
            if (!context.BddProject.IsSpecFlowProject())
            {
                return false;
            }

            if (context.Settings.Configuration.SpecFlow.GenerateFeatureFileCodeBehinds != null)
            {
                return context.Settings.Configuration.SpecFlow.GenerateFeatureFileCodeBehinds.Value;
            }

            if (isNewFile)
            {
                var firstSourceFile = context.BddProject.LocalTestContainerFiles.FirstOrDefault();
                // A project with no local test container files cannot serve as a reference, so
                // generation is treated as disabled.
                if (firstSourceFile == null)
                {
                    return false;
                }

                sourceFile = firstSourceFile;
            }

            if (!(sourceFile is DotNetProjectSourceFile dotNetProjectSourceFile) ||
                !dotNetProjectSourceFile.HasSpecFlowDesignTimeGeneration())
            {
                return false;
            }

            var specFlowProject = context.BddProject.AsSpecFlowProjectForSynchronizingAutomation();
            var featureCodeBehindRelativePath = dotNetProjectSourceFile.ProjectRelativePath + specFlowProject.CodeExtension;
            return File.Exists(Path.Combine(specFlowProject.ProjectFolder!, featureCodeBehindRelativePath));
        }

        private static void EnsureSpecFlowGeneratorFolder(SynchronizationContext context)
        {
            // A folder already set in the settings is kept. If detection finds nothing, the value
            // stays null and detection runs again on the next call.
            if (context.Settings.AsSyncSettings().SpecFlowGeneratorFolder is not null)
            {
                return;
            }

            var specFlowFolder = SpecFlowGeneratorFolderDetector.DetectSpecFlowGeneratorFolder(context.Settings.AsSyncSettings(), context.Tracer.AsBelroDorTracer());
            if (specFlowFolder != null)
            {
                context.Tracer.LogVerbose($"SpecFlow generator detected at {specFlowFolder}");
                context.Settings.AsSyncSettings().SpecFlowGeneratorFolder = specFlowFolder;
            }
        }

        private static void EnsureFeatureFileGenerator(SynchronizationContext context)
        {
            // The generator is created on first use and reused from the context for every later
            // file.
            context.FeatureFileGenerator ??= CreateFeatureFileGenerator(context);
        }

        private static IFeatureFileGenerator CreateFeatureFileGenerator(SynchronizationContext context)
        {
            var localAssemblyDir = Path.GetDirectoryName(typeof(GenerateFeatureFileTask).Assembly.Location) ?? Directory.GetCurrentDirectory();
            // A "Connectors" folder beside this assembly selects the working generator; otherwise
            // a NotSupportedFeatureFileGenerator is used. The current directory stands in when the
            // assembly location yields no directory.
            var isDebugBuild = Directory.Exists(Path.Combine(localAssemblyDir, "Connectors"));
            return isDebugBuild ? new DeveroomFeatureFileGenerator(context.Tracer.AsBelroDorTracer(), context.Settings.AsSyncSettings(), context.BddProject.AsSpecFlowProjectForSynchronizingAutomation()) : new NotSupportedFeatureFileGenerator(context.Tracer);
        }
    }
}
