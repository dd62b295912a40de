/*
 * Represents a scenario's sync hash as one comma-separated string: the test-case hash first, then
 * optional segments marked C (custom field updates) and F (flags). ToString builds this string and
 * Parse reads it back, so both must use the same separator and markers. Equality compares all
 * three parts by value, so a stored hash can be checked against a freshly computed one.
 */
using System.Linq;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Diff
{
    public class ScenarioSyncHash
    {
        /// <summary>
        /// Accepts only hex digits and commas. The C and F markers written by ToString are hex
        /// letters themselves, so a composed value still matches.
        /// </summary>
        public const string Regex = @"[\da-fA-F,]+";

        /// <summary>
        /// Both optional parts are null, so its text is only the test-case sentinel, with no extra
        /// segments.
        /// </summary>
        public static readonly ScenarioSyncHash RemovedLocalItemHash = new ScenarioSyncHash(TestCaseHash.RemovedLocalItemHash, null, null);

        private readonly string _customFieldUpdatesHash;
        private readonly string _flagsHash;
        public TestCaseHash TestCaseHash { get; }

        public ScenarioSyncHash(TestCaseHash testCaseHash, string customFieldUpdatesHash, string flagsHash)
        {
            _customFieldUpdatesHash = customFieldUpdatesHash;
            _flagsHash = flagsHash;
            TestCaseHash = testCaseHash;
        }

        public override string ToString()
        {
            var result = TestCaseHash.ToString();
            if (_customFieldUpdatesHash != null)
                result += ",C" + _customFieldUpdatesHash;
            if (_flagsHash != null)
                result += ",F" + _flagsHash;
            return result;
        }

        protected bool Equals(ScenarioSyncHash other)
        {
            return string.Equals(_customFieldUpdatesHash, other._customFieldUpdatesHash) &&
                   string.Equals(_flagsHash, other._flagsHash) && Equals(TestCaseHash, other.TestCaseHash);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact same runtime type, so a subclass instance never equals a
            // base-class instance.
            if (obj.GetType() != GetType()) return false;
            return Equals((ScenarioSyncHash)obj);
        }

        public override int GetHashCode()
        {
            // A null part contributes 0. The multiply-by-397 and XOR steps mix the three parts, so
            // values that are equal under Equals also get equal codes.
            return (((_customFieldUpdatesHash != null ? _customFieldUpdatesHash.GetHashCode() : 0) * 397) ^
                    (_flagsHash != null ? _flagsHash.GetHashCode() : 0)) * 397 ^
                   (TestCaseHash != null ? TestCaseHash.GetHashCode() : 0);
        }

        public static bool operator ==(ScenarioSyncHash left, ScenarioSyncHash right)
        {
            // The static object.Equals handles null on either side before it calls the override,
            // so two nulls compare equal.
            return Equals(left, right);
        }

        public static bool operator !=(ScenarioSyncHash left, ScenarioSyncHash right)
        {
            return !Equals(left, right);
        }

        public static ScenarioSyncHash Parse(string value)
        {
            var parts = value.Split(',');
            string customFieldUpdatesHash = null;
            string flagsHash = null;
            // Segment 0 is always the test-case hash. Empty segments are skipped, unknown markers
            // are ignored, and a repeated marker keeps its last value. Example: "AB12,C34,F5"
            // gives hash AB12, custom-field part 34 and flags 5.
            foreach (var part in parts.Skip(1).Where(p => p.Length > 0))
            {
                switch (part[0])
                {
                    case 'C':
                        customFieldUpdatesHash = part.Substring(1);
                        break;
                    case 'F':
                        flagsHash = part.Substring(1);
                        break;
                }
            }
            return new ScenarioSyncHash(TestCaseHash.Parse(parts[0]), customFieldUpdatesHash, flagsHash);
        }
    }
}
