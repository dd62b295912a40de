/*
 * Regenerates the code-behind of one feature file. Generation runs only when an updater is on the
 * context and it either changed the file or configuration forces generation, and only if
 * design-time generation applies to this file. Normal errors are traced as a start plus a failed
 * done message, and FailedAndContinue lets the other files proceed.
 */
using BelroDor.AzureDevOps.Synchronizer.EventTracking;
using BelroDor.AzureDevOps.Synchronizer.Projects;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using System;
using System.IO;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks
{
    [BelroDorTask(level: 3)]
    public class GenerateFeatureFileTask : BelroDorTaskBase
    {
        private readonly IFeatureFileInput _featureFileInput;

        public GenerateFeatureFileTask(IFeatureFileInput featureFileInput)
        {
            _featureFileInput = featureFileInput;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            try
            {
                // No updater on the context means nothing is generated and the task still
                // completes.
                if (context.FeatureFileUpdater != null)
                    if (context.FeatureFileUpdater.WasUpdated || context.Settings.Configuration.ToolSettings.ForceFeatureFileGeneration)
                    {
                        if (IsDesignTimeGenerationEnabledForFeatureFile(context))
                        {
                            CreateFeatureFileGeneratorTask.EnsureSpecFlowGeneratorFolder(context, this);
                            context.FeatureFileGenerator.GenerateFeatureFile(_featureFileInput);
                        }
                        else
                        {
                            context.Tracer.LogDebug($"Design-time file generation is not enabled for file '{_featureFileInput.ProjectRelativePath}'");
                        }
                    }
        
                return TaskResult.Completed;
            }
            catch (Exception ex)
            when (EventTracker.IsNormalError(ex))
            {
                // The start message is traced only on failure, so a successful run writes no start
                // or done message here.
                context.Tracer.TraceTaskStartMessage(this, "Generating feature file code-behind...", TraceHighlight.Normal);
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Error, ex);
                return TaskResult.FailedAndContinue;
            }
        }

        /// <summary>
        /// Per-file decision: false for a non-SpecFlow project; an explicit
        /// GenerateFeatureFileCodeBehinds setting wins; otherwise the input must support code
        /// generation with design-time generation on, and its code-behind file must already exist.
        /// </summary>
        private bool IsDesignTimeGenerationEnabledForFeatureFile(SynchronizationContext context)
        {
            if (!context.BddProject.IsSpecFlowProject)
                return false;

            if (context.Settings.Configuration.SpecFlow.GenerateFeatureFileCodeBehinds != null)
                return context.Settings.Configuration.SpecFlow.GenerateFeatureFileCodeBehinds.Value;

            var codeGenerationSupportedInput = _featureFileInput as CodeGenerationSupportedFeatureFileInput;
            if (codeGenerationSupportedInput == null || !codeGenerationSupportedInput.DesignTimeGeneration)
                return false;

            SpecFlowBddProject specFlowBddProject = context.BddProject.AsSpecFlowProjectForSynchronizingAutomation();
            // E.g. "Features/Login.feature" with code extension ".cs" is checked as
            // "Features/Login.feature.cs" under the project folder.
            string codeBehindFile = codeGenerationSupportedInput.ProjectRelativePath + specFlowBddProject.CodeExtension;
            return File.Exists(Path.Combine(specFlowBddProject.ProjectFolder, codeBehindFile));
        }
    }
}
