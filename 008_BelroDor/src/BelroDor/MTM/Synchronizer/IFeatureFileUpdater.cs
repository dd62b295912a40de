using System.Collections.Generic;
using Gherkin.Ast;
using TechTalk.SpecFlow.Parser;
using ScenarioDefinition = Gherkin.Ast.StepsContainer;

namespace BelroDor.MTM.Synchronizer
{
    public enum ScenarioSyncAction
    {
        /// <summary>
        /// Unknown (not used)
        /// </summary>
        Unknown,

        /// <summary>
        /// Use local definition to update the remote item
        /// </summary>
        UseLocal,

        /// <summary>
        /// Use remote definition to update the local item
        /// </summary>
        UseRemote,

        /// <summary>
        /// Skip action
        /// </summary>
        Skip,

        /// <summary>
        /// Skip action when run on a build server
        /// </summary>
        BuildServerModeSkip,

        /// <summary>
        /// Update automation definition 
        /// </summary>
        UpdateAutomation,

        /// <summary>
        /// Retry the sync
        /// </summary>
        Retry,

        /// <summary>
        /// Fail the update (abort the process)
        /// </summary>
        Fail
    }

    public interface IFeatureFileUpdater
    {
        SpecFlowDocument Document { get;  }
        bool IsDirty { get;  }

        void Flush();

        void AddTag(ScenarioDefinition scenarioDefinition, string tagName);
        void RemoveTag(ScenarioDefinition scenarioDefinition, string tagName);
        void ReplaceTag(ScenarioDefinition scenarioDefinition, string tagName, string tagPrefix);
        void AddFeatureTag(string tagName);
        void RemoveFeatureTag(string tagName);

        void ReplaceScenarioWithoutExamples(ScenarioDefinition scenarioDefinition, string newContent);
        /// <summary>
        /// paramValues holds one dictionary per example row, keyed by parameter name. The first
        /// row's keys give the header order.
        /// </summary>
        void ReplaceExamples(ScenarioDefinition scenarioDefinition, IDictionary<string, string>[] paramValues, string examplesText);
    }
}
