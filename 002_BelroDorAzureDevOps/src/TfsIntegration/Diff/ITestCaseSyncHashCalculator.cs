/*
 * Hashes local and remote source data; removed-item and parsed values come back as
 * ScenarioSyncHash, and local hashing accepts an optional expected version.
 */
using BelroDor.AzureDevOps.Analyzing;

namespace BelroDor.AzureDevOps.TfsIntegration.Diff;

public interface ITestCaseSyncHashCalculator
{
    TestCaseHash CalculateForLocal(TestCaseSourceData testCaseSourceData, int? expectedHashVersion = null);

    TestCaseHash CalculateForRemote(TestCaseSourceData testCaseSourceData);

    ScenarioSyncHash GetRemovedLocalItemHash();

    ScenarioSyncHash Parse(string value);
}
