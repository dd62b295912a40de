/*
 * Computes and parses the sync hashes that compare local scenarios with remote test cases. A hash
 * algorithm version is chosen from settings, defaulting to the latest, and the work is delegated
 * to per-version calculators kept newest first. Each calculation can also target an explicit
 * version; if no active calculator has it, the result is null. Before hashing, the title can be
 * dropped from the source data when the DoNotSynchronizeTitle customization is on. Parse splits a
 * stored hash string into the main test case hash and optional prefixed extension parts.
 */
using BelroDor.Analyzing;
using static BelroDor.Configuration.CustomizationsConfiguration;
using BelroDor.Integration;
using BelroDor.Tracing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Synchronization.Hashing
{
    public class TestCaseSyncHashCalculator : ITestCaseSyncHashCalculator
    {
        public const int LatestHashAlgorithm = 4;

        private readonly ISyncSettings _syncSettings;
        private readonly List<ITestCaseHashCalculator> _versionCalculators;
        private readonly FieldUpdateHashCalculator _fieldUpdateHashCalculator;

        public TestCaseSyncHashCalculator(ISyncSettings _syncSettings, IBelroDorTracer _tracer, FieldUpdateHashCalculator _fieldUpdateHashCalculator)
        {
            this._syncSettings = _syncSettings;
            this._fieldUpdateHashCalculator = _fieldUpdateHashCalculator;
            // Calculators are listed newest first. GetActiveCalculators keeps this order, so the
            // first active entry is the newest version allowed by the settings.
            _versionCalculators = new List<ITestCaseHashCalculator>(LatestHashAlgorithm)
            {
                new V4TestCaseHashCalculator(_tracer),
                new V3TestCaseHashCalculator(_tracer),
                new V2TestCaseHashCalculator(_tracer),
                new UnsupportedTestCaseHashCalculator(1),
            };
        }

        /// <summary>
        /// A configured UseHashAlgorithm overrides the default. When it is unset, the latest
        /// version, 4, is used.
        /// </summary>
        public int UsedHashVersion => _syncSettings.Configuration.ToolSettings.UseHashAlgorithm ?? LatestHashAlgorithm;

        public string CalculateFlagsHash(TestCaseSourceData testCaseSourceData, int? expectedHashVersion = null)
        {
            // When no calculator matches the requested version, the value falls back to 0. That,
            // like any negative value, gives null instead of a numeric string.
            var hash = GetCalculator(expectedHashVersion)?.CalculateFlagsHash(testCaseSourceData, _syncSettings.Configuration) ?? 0;
            if (hash <= 0)
                return null;
            return hash.ToString();
        }

        public string CalculateFieldUpdatesHash(ITestCaseSyncContext testCaseSyncContext, int? expectedHashVersion = null)
        {
            // Unlike the other calculations, this version is not checked against the calculator
            // list; it is passed straight to the field update calculator.
            var version = expectedHashVersion ?? UsedHashVersion;
            return _fieldUpdateHashCalculator.CalculateHash(testCaseSyncContext, version);
        }

        public TestCaseHash CalculateForLocal(TestCaseSourceData testCaseSourceData, int? expectedHashVersion = null)
        {
            var calculator = GetCalculator(expectedHashVersion);
            // The title is removed before delegating, and this happens even when no calculator
            // matched and the result is null.
            HandleDoNotSynchronizeTitle(ref testCaseSourceData);
            return calculator?.CalculateForLocal(testCaseSourceData);
        }

        public TestCaseHash CalculateForRemote(TestCaseSourceData testCaseSourceData, int? expectedHashVersion = null)
        {
            var calculator = GetCalculator(expectedHashVersion);
            HandleDoNotSynchronizeTitle(ref testCaseSourceData);
            return calculator?.CalculateForRemote(testCaseSourceData);
        }
        
        public TestCaseHash CalculateForRemoteWithUntrackedLinks(TestCaseSourceData testCaseSourceData, int? expectedHashVersion = null)
        {
            var calculator = GetCalculator(expectedHashVersion);
            HandleDoNotSynchronizeTitle(ref testCaseSourceData);
            return calculator?.CalculateForRemoteWithUntrackedLinks(testCaseSourceData);
        }

        private void HandleDoNotSynchronizeTitle(ref TestCaseSourceData testCaseSourceData)
        {
            if (_syncSettings.Configuration.Customizations.DoNotSynchronizeTitle.Enabled)
            {
                // Title is cleared on the object returned by MemberwiseClone. The ref parameter
                // only rebinds the calling method's own parameter, not its caller's variable.
                testCaseSourceData = testCaseSourceData.MemberwiseClone();
                testCaseSourceData.Title = null;
            }
        }

        public ScenarioSyncHash GetRemovedLocalItemHash()
        {
            // Uses the newest active calculator, because no version is passed.
            return new ScenarioSyncHash(GetCalculator().GetRemovedLocalItemHash());
        }

        private IEnumerable<ITestCaseHashCalculator> GetActiveCalculators()
        {
            // reverse order by version
            return _versionCalculators
                .Where(c => c.HashVersion <= UsedHashVersion);
        }

        private ITestCaseHashCalculator GetCalculator(int? expectedHashVersion = null)
        {
            // Without a requested version, First returns the newest calculator whose HashVersion
            // does not exceed UsedHashVersion.
            if (expectedHashVersion == null)
                return GetActiveCalculators().First();

            // A requested version above UsedHashVersion, or one with no calculator, yields null.
            return GetActiveCalculators().FirstOrDefault(c => c.HashVersion == expectedHashVersion);
        }

        private TestCaseHash ParseTestCaseHash(string hashValue)
        {
            hashValue = hashValue.Trim();
            // Each active calculator tries to parse the text, newest first, and the first non-null
            // result is used.
            var calculator = GetActiveCalculators().Select(c => c.ParseHash(hashValue)).FirstOrDefault(h => h != null);
            // When no calculator recognizes the text, a TestCaseHash is built from 0, the trimmed
            // raw text and false.
            return calculator ?? new TestCaseHash(0, hashValue, false);
        }

        public ScenarioSyncHash Parse(string value)
        {
            var valueParts = value.Split(',');
            string changeDetectionHash = null;
            string flagsHash = null;
            string fieldUpdatesHash = null;

            // Parts after the first comma are extensions keyed by their first character. Empty
            // parts and unknown keys are skipped, and a repeated key keeps its last value.
            foreach (var extensionParts in valueParts.Skip(1).Where(p => p.Length > 0))
            {
                switch (extensionParts[0])
                {
                    case 'C':
                        changeDetectionHash = extensionParts.Substring(1);
                        break;
                    case 'F':
                        flagsHash = extensionParts.Substring(1);
                        break;
                    case 'K':
                        fieldUpdatesHash = extensionParts.Substring(1);
                        break;
                }
            }

            // For example, "abc,C12,F7" gives a main hash parsed from "abc", change detection
            // "12", flags "7" and no field updates hash.
            return new ScenarioSyncHash(ParseTestCaseHash(valueParts[0]), changeDetectionHash, flagsHash, fieldUpdatesHash);
        }
    }
}
