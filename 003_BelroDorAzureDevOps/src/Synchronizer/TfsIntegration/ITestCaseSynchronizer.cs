/*
 * Contract over one test case work item under synchronization: fields are read through properties
 * and changed through setters, tags, links, steps, parameter values and automation can be
 * replaced, and Save writes the changes with an optional comment. ParseSourceData rebuilds source
 * data from the work item with the help of an IKeywordParser, and SetSourceHash records a scenario
 * hash on it.
 */
using System.Collections.Generic;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Diff;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public interface ITestCaseSynchronizer
    {
        bool IsNew { get; }
        bool IsDirty { get; set; }

        int Id { get; }
        string Title { get; set; }
        string State { get; set; }
        string[] Tags { get; }
        bool IsAutomated { get; }
        IDictionary<string, string>[] ParamValues { get; }
        LinkData[] Links { get; }
        string AreaPath { get; set; }
        string IterationPath { get; set; }

        void SetTags(string[] newTags);
        void SetLinks(LinkData[] newLinks);
        void Save(string comment = null);

        void SetActions(params TestStepData[] testSteps);
        void SetParameterValues(params IDictionary<string, string>[] paramValues);

        void SetAutomation(string fullTestMethodName, string assemblyFileName);
        void ClearAutomation();

        TestCaseSourceData ParseSourceData(IKeywordParser keywordParser);

        TestCaseChangeInfo GetLastChangeInfo();

        void SetSourceHash(ScenarioSyncHash localHash);

        /// <summary>
        /// Custom fields are addressed by identifier; defaultValue is default(TValue) unless the
        /// caller passes one.
        /// </summary>
        TValue GetCustomFieldValue<TValue>(string fieldIdentifier, TValue defaultValue = default(TValue));
        void SetCustomFieldValue<TValue>(string fieldIdentifier, TValue value);
    }
}
