/*
 * Expands a fixed set of curly-brace placeholder tokens in configured update values into text
 * taken from the scenario being synchronized. The tokens cover the feature and scenario name and
 * description, the feature file's project-relative path, its file name and folder, plus a
 * line-break token. The dictionary overload maps each entry through the single-value overload,
 * which leaves non-string values untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Synchronizer.Tasks.InputProcessing;

namespace BelroDor.AzureDevOps.Synchronizer.Synchronization
{
    public class CustomUpdatePlaceholderResolver
    {
        private const string FeatureNamePlaceholder = "{feature-name}";
        private const string FeatureDescriptionPlaceholder = "{feature-description}";
        private const string ScenarioNamePlaceholder = "{scenario-name}";
        private const string ScenarioDescriptionPlaceholder = "{scenario-description}";
        private const string FeatureFilePathPlaceholder = "{feature-file-path}";
        private const string FeatureFileNamePlaceholder = "{feature-file-name}";
        private const string FeatureFileFolderPlaceholder = "{feature-file-folder}";
        private const string NewLinePlaceholder = "{br}";

        public Dictionary<string, object> ResolvePlaceholders(ScenarioSyncContext scenarioSyncContext, Dictionary<string, object> objectValues)
        {
            // Builds a new dictionary with the same keys; the input dictionary is not modified.
            return objectValues.ToDictionary(i => i.Key, i => ResolvePlaceholders(scenarioSyncContext, i.Value));
        }

        public object ResolvePlaceholders(ScenarioSyncContext scenarioSyncContext, object objectValue)
        {
            // Only strings can carry placeholders, so numbers, booleans or null are passed through
            // as they are.
            if (!(objectValue is string stringValue))
            {
                return objectValue;
            }

            // Replacements run in this order on the growing result, so inserted text is scanned by
            // the later steps: a scenario name containing {br} turns into a line break. Null parts
            // become empty text, and names and descriptions are trimmed while the path is not. For
            // example, path "Login.feature" gives file name "Login.feature" and an empty folder.
            return stringValue
                .Replace(FeatureNamePlaceholder, scenarioSyncContext.Feature.Name?.Trim() ?? "")
                .Replace(FeatureDescriptionPlaceholder, scenarioSyncContext.Feature.Description?.Trim() ?? "")
                .Replace(ScenarioNamePlaceholder, scenarioSyncContext.Scenario.Name?.Trim() ?? "")
                .Replace(ScenarioDescriptionPlaceholder, scenarioSyncContext.Scenario.Description?.Trim() ?? "")
                .Replace(FeatureFilePathPlaceholder, scenarioSyncContext.FeatureFileInput.ProjectRelativePath ?? "")
                .Replace(FeatureFileNamePlaceholder, Path.GetFileName(scenarioSyncContext.FeatureFileInput.ProjectRelativePath) ?? "")
                .Replace(FeatureFileFolderPlaceholder, Path.GetDirectoryName(scenarioSyncContext.FeatureFileInput.ProjectRelativePath) ?? "")
                .Replace(NewLinePlaceholder, Environment.NewLine);
        }
    }
}
