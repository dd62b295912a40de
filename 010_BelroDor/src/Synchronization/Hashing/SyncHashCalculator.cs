/*
 * Picks a test case hash calculator by hash version and delegates local, remote, flags and
 * removed-item hash work to it. It also splits a stored sync hash string into its test case,
 * custom, field-update and flags parts. The calculators are kept newest first and filtered by the
 * configured version, so configuring an older algorithm makes the newer calculators unavailable
 * for both calculating and parsing.
 */
using BelroDor.Analyzing;
using BelroDor.Configuration;
using static BelroDor.Configuration.CustomizationsConfiguration;
using BelroDor.Integration;
using BelroDor.Tracing;
using System.Collections.Generic;
using System.Linq;
using BelroDor.Utils;

namespace BelroDor.Synchronization.Hashing
{
    public class SyncHashCalculator : ISyncHashCalculator
    {
        private readonly IBelroDorSettings _settings;
        private readonly List<ITestCaseHashCalculator> _versionCalculators;
        private readonly FieldUpdateHashCalculator _fieldUpdateHashCalculator;

        /// <summary>
        /// Used as the version whenever ToolSettings.UseHashAlgorithm is not set.
        /// </summary>
        public const int LatestHashAlgorithm = 4;

        public SyncHashCalculator(IBelroDorSettings _settings, IBelroDorTracer _tracer, FieldUpdateHashCalculator _fieldUpdateHashCalculator)
        {
            this._settings = _settings;
            this._fieldUpdateHashCalculator = _fieldUpdateHashCalculator;

            // The order matters: GetCalculator takes the first active entry and ParseTestCaseHash
            // tries the entries in this order, so the newest allowed version wins.
            _versionCalculators = new List<ITestCaseHashCalculator>(4)
            {
                new V4TestCaseHashCalculator(_tracer),
                new V3TestCaseHashCalculator(_tracer),
                new V2TestCaseHashCalculator(_tracer),
                new UnsupportedTestCaseHashCalculator(1)
            };
        }

        public int UsedHashVersion => _settings.Configuration.ToolSettings.UseHashAlgorithm ?? LatestHashAlgorithm;

        public string CalculateFlagsHash(ArtifactSyncData artifactSyncData, int? expectedHashVersion = null)
        {
            // When the calculator is missing or returns 0 or less, the result is null rather than
            // "0". The version-1 calculator always returns 0, and so does a flags hash with no
            // option bits set.
            var hash = GetCalculator(expectedHashVersion)?.CalculateFlagsHash(artifactSyncData, _settings.Configuration) ?? 0;
            if (hash <= 0)
                return null;
            return hash.ToString();
        }

        public string CalculateFieldUpdatesHash(IArtifactSyncContext artifactSyncContext, int? expectedHashVersion = null)
        {
            var hashVersion = expectedHashVersion ?? UsedHashVersion;
            return _fieldUpdateHashCalculator.CalculateHash(artifactSyncContext, hashVersion);
        }

        public TestCaseHash CalculateForLocal(ArtifactSyncData artifactSyncData, int? expectedHashVersion = null)
        {
            var calculator = GetCalculator(expectedHashVersion);
            // Title handling runs after calculator selection, but before the calculation, so the
            // hash is computed without the title when DoNotSynchronizeTitle is enabled.
            HandleDoNotSynchronizeTitle(ref artifactSyncData);
            return calculator?.CalculateForLocal(artifactSyncData);
        }

        public TestCaseHash CalculateForRemote(ArtifactSyncData artifactSyncData, int? expectedHashVersion = null)
        {
            var calculator = GetCalculator(expectedHashVersion);
            HandleDoNotSynchronizeTitle(ref artifactSyncData);
            return calculator?.CalculateForRemote(artifactSyncData);
        }

        public TestCaseHash CalculateForRemoteWithUntrackedLinks(ArtifactSyncData artifactSyncData, int? expectedHashVersion = null)
        {
            var calculator = GetCalculator(expectedHashVersion);
            HandleDoNotSynchronizeTitle(ref artifactSyncData);
            return calculator?.CalculateForRemoteWithUntrackedLinks(artifactSyncData);
        }

        /// <summary>
        /// The title is cleared on the object returned by MemberwiseClone, and the ref parameter is
        /// reassigned to it; the object passed in is not changed here.
        /// </summary>
        private void HandleDoNotSynchronizeTitle(ref ArtifactSyncData artifactSyncData)
        {
            if (_settings.Configuration.Customizations.DoNotSynchronizeTitle.Enabled == true)
            {
                artifactSyncData = artifactSyncData.MemberwiseClone();
                artifactSyncData.Title = null;
            }
        }

        public ScenarioSyncHash GetRemovedLocalItemHash()
        {
            // With no version given, GetCalculator uses First(), which throws if no calculator is
            // active, for instance when UseHashAlgorithm is below 1.
            var calculator = GetCalculator();
            var syncHash = new ScenarioSyncHash(tcHash: calculator.GetRemovedLocalItemHash());
            return syncHash;
        }

        private IEnumerable<ITestCaseHashCalculator> GetActiveCalculators()
        {
            // For example, UseHashAlgorithm = 3 leaves the V3, V2 and version-1 calculators
            // active, and V4 is skipped.
            return _versionCalculators.Where(c => c.HashVersion <= UsedHashVersion);
        }

        private ITestCaseHashCalculator GetCalculator(int? expectedHashVersion = null)
        {
            if (expectedHashVersion != null)
                return GetActiveCalculators().FirstOrDefault(c => c.HashVersion == expectedHashVersion);

            return GetActiveCalculators().First();
        }

        private TestCaseHash ParseTestCaseHash(string hashValue)
        {
            hashValue = hashValue.Trim();
            // The first calculator whose ParseHash returns non-null wins. The version-1 calculator
            // has no prefix and accepts any value, so the version-0 fallback is reached only when
            // no calculator is active.
            var result = GetActiveCalculators().Select(c => c.ParseHash(hashValue)).FirstOrDefault(h => h != null);
                
            return result ?? new TestCaseHash(0, hashValue);
        }

        public ScenarioSyncHash Parse(string value)
        {
            // "[TESTCASE_HASH][,C[CUSTOM_HASH]][,F[FIELDS_HASH]][,K[FLAGS_HASH]]"
            var content = value.Split(',');
            string customImplHash = null;
            string fieldUpdatesHash = null;
            string flagsHash = null;

            // Empty segments and segments with unknown leading letters are ignored. If a letter
            // repeats, its last segment wins.
            foreach (var p in content.Skip(1).Where(p => p.Length > 0))
            {
                switch (p[0])
                {
                    case 'C':
                        customImplHash = p.Substring(1);
                        break;
                    case 'F':
                        fieldUpdatesHash = p.Substring(1);
                        break;
                    case 'K':
                        flagsHash = p.Substring(1);
                        break;
                }
            }

            return new ScenarioSyncHash(ParseTestCaseHash(content[0]), customImplHash, fieldUpdatesHash, flagsHash);
        }
    }
}
