/*
 * Hashes source data for the local or remote side, reports its hash version, gives a removed-item
 * hash and parses hash text.
 */
using BelroDor.AzureDevOps.Analyzing;

namespace BelroDor.AzureDevOps.TfsIntegration.Diff;

public interface ITestCaseHashCalculator
{
    int HashVersion { get; }

    TestCaseHash CalculateForLocal(TestCaseSourceData testCaseSourceData);

    TestCaseHash CalculateForRemote(TestCaseSourceData testCaseSourceData);

    TestCaseHash GetRemovedLocalItemHash();

    TestCaseHash ParseHash(string hashValue);
}
