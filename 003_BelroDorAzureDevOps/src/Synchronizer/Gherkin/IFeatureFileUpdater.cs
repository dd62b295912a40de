/*
 * Contract for editing a parsed Gherkin document in place: adding, removing or replacing tags on
 * scenarios or on the feature, and replacing a scenario's body or its examples. WasUpdated and
 * IsDirty expose the edit state, and Flush is the separate step that follows the edits.
 */
using System.Collections.Generic;
using Gherkin.Ast;

namespace BelroDor.AzureDevOps.Synchronizer.Gherkin
{
    public interface IFeatureFileUpdater
    {
        GherkinDocument Document { get; }
        bool WasUpdated { get; }
        bool IsDirty { get; }
        void Flush();

        void AddTag(Scenario scenario, string tagName);
        void RemoveTag(Scenario scenario, string tagName);
        void ReplaceTag(Scenario scenario, string tagName, string tagPrefix);

        void AddFeatureTag(string tagName);
        void RemoveFeatureTag(string tagName);

        void ReplaceScenarioWithoutExamples(Scenario scenario, string newContent);
        void ReplaceExamples(Scenario scenario, IDictionary<string, string>[] paramValues, string examplesText);
    }
}
