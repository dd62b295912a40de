/*
 * Chooses a hash algorithm version for test case sync hashes and turns stored hash strings back
 * into hash objects. The settings cap the active version at 1 when UseV1HashAlgorithm is set,
 * otherwise at 2. Active calculators are tried newest first. Calculation can ask for a specific
 * version. Parsing splits a comma-separated value into the hash, a C-prefixed tag part and an
 * F-prefixed feature part.
 */
using System.Collections.Generic;
using System.Linq;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.TfsIntegration.Diff
{
    public class TestCaseSyncHashCalculator : ITestCaseSyncHashCalculator
    {
        public const string DiagCategory = nameof(TestCaseSyncHashCalculator);
        private readonly List<ITestCaseHashCalculator> _versionCalculators;
        private readonly ISyncSettings _syncSettings;

        public TestCaseSyncHashCalculator(ISyncSettings syncSettings, IBelroDorTracer tracer)
        {
            _syncSettings = syncSettings;
            // List order matters: GetCalculator's First() and ParseTestCaseHash both try
            // calculators in this order, so V2 wins whenever it is active.
            _versionCalculators = new List<ITestCaseHashCalculator>()
            {
                new V2TestCaseHashCalculator(tracer),
                new V1TestCaseHashCalculator(tracer),
            };
        }

        public TestCaseHash CalculateForLocal(TestCaseSourceData testCaseSourceData, int? expectedHashVersion = null)
        {
            // Returns null when the requested version is not active; for example, asking for
            // version 2 while UseV1HashAlgorithm is set finds no calculator.
            return GetCalculator(expectedHashVersion)?.CalculateForLocal(testCaseSourceData);
        }

        public TestCaseHash CalculateForRemote(TestCaseSourceData testCaseSourceData)
        {
            return GetCalculator().CalculateForRemote(testCaseSourceData);
        }

        public ScenarioSyncHash GetRemovedLocalItemHash()
        {
            return new ScenarioSyncHash(GetCalculator().GetRemovedLocalItemHash(), null, null);
        }

        private int GetCurrentHashVersion()
        {
            // Any setting value other than false selects version 1.
            return (_syncSettings.Configuration.ToolSettings.UseV1HashAlgorithm == false
                ? 2
                : 1);
        }

        private IEnumerable<ITestCaseHashCalculator> GetActiveCalculators()
        {
            return _versionCalculators
                .Where(c => c.HashVersion <= GetCurrentHashVersion());
        }

        private ITestCaseHashCalculator GetCalculator(int? expectedHashVersion = null)
        {
            if (expectedHashVersion != null)
            {
                return GetActiveCalculators()
                    .FirstOrDefault(c => c.HashVersion == expectedHashVersion);
            }

            // V1 has version 1, so it is always active under either cap and First() always finds a
            // calculator.
            return GetActiveCalculators().First();
        }

        private TestCaseHash ParseTestCaseHash(string hashValue)
        {
            // Each active calculator parses in turn, and the first non-null result wins; V1's
            // ParseHash never returns null, so any leftover string becomes a version 1 hash.
            hashValue = hashValue.Trim();
            return GetActiveCalculators()
                .Select(c => c.ParseHash(hashValue))
                .FirstOrDefault(h => h != null);
        }

        public ScenarioSyncHash Parse(string value)
        {
            // For "abc,Cmytag,Ffeat" the result is hash "abc", tag "mytag" and feature "feat";
            // empty parts and unknown prefixes are ignored, and a repeated prefix keeps its last
            // value.
            var split = value.Split(',');
            string tag = null;
            string feature = null;
            foreach (string p in split.Skip(1).Where(p => p.Length > 0))
            {
                switch (p[0])
                {
                    case 'C':
                        tag = p.Substring(1);
                        break;
                    case 'F':
                        feature = p.Substring(1);
                        break;
                }
            }
            return new ScenarioSyncHash(ParseTestCaseHash(split[0]), tag, feature);
        }
    }
}
