/*
 * Represents one test case during synchronization. Id, newness, title, state, tags, links,
 * parameter values and area and iteration paths can be read. Separate methods set tags, links,
 * steps, parameter values, the unit test implementation and a source hash, and Save is also
 * exposed. IsDirty can be set by callers.
 */
using System.Collections.Generic;

namespace BelroDor.MTM.Interfaces.TfsIntegration
{
    public interface ITestCaseSynchronizer
    {
        int Id { get; }
        bool IsNew { get; }
        bool IsDirty { get; set; }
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
        void Save();
        void SetActions(params TestStepData[] testSteps);
        void SetParameterValues(params IDictionary<string, string>[] paramValues);
        void SetUnitTestImplementation(string fullTestMethodName, string assemblyFileName);
        TestCaseSourceData ParseSourceData(IKeywordParser keywordParser);
        TestCaseChangeInfo GetLastChangeInfo();
        void SetSourceHash(string localHash);
    }
}
