/*
 * Holds the sync hash stored for a scenario, made of a test case hash and two optional parts, and
 * writes it as comma-separated text. Full equality compares all three parts, while
 * EqualsWithoutFlags leaves out the flags part.
 */
using System.Diagnostics.CodeAnalysis;

namespace BelroDor.Integration
{
    public class ScenarioSyncHash
    {
        /// <summary>
        /// Matches the text ToString writes when each part holds only letters and digits, since the
        /// C and F markers and the commas also fit this character class.
        /// </summary>
        public const string Regex = @"[\da-zA-Z,]+";

        public TestCaseHash TestCaseHash { get; }

        /// <summary>
        /// Contains the hash of test dependent custom field values set on the Azure DevOps test case.
        /// </summary>
        public string CustomFieldUpdatesHash { get; }

        /// <summary>
        /// Contains other flags, like if the associated test case is under rename operation.
        /// </summary>
        public string FlagsHash { get; }

        public ScenarioSyncHash(TestCaseHash testCaseHash, string customFieldUpdatesHash, string flagsHash)
        {
            CustomFieldUpdatesHash = customFieldUpdatesHash;
            FlagsHash = flagsHash;
            TestCaseHash = testCaseHash;
        }

        /// <summary>
        /// Example: test case hash "a1b2", custom field hash "9f" and no flags give "a1b2,C9f"; a
        /// null part is left out together with its marker.
        /// </summary>
        public override string ToString()
        {
            var str = TestCaseHash.ToString();
            if (CustomFieldUpdatesHash != null)
                str += ",C" + CustomFieldUpdatesHash;
            if (FlagsHash != null)
                str += ",F" + FlagsHash;
            return str;
        }

        public bool EqualsWithoutFlags(ScenarioSyncHash other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // The flags part is not compared, so two hashes that differ only in flags count as
            // equal here.
            return string.Equals(CustomFieldUpdatesHash, other.CustomFieldUpdatesHash) &&
                   Equals(TestCaseHash, other.TestCaseHash);
        }

        protected bool Equals(ScenarioSyncHash other)
        {
            return string.Equals(CustomFieldUpdatesHash, other.CustomFieldUpdatesHash)
                   && string.Equals(FlagsHash, other.FlagsHash)
                   && Equals(TestCaseHash, other.TestCaseHash);
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // The types must match exactly, so an instance of a derived type never equals a base
            // instance, even with the same parts.
            if (obj.GetType() != this.GetType())
                return false;

            return Equals((ScenarioSyncHash)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (CustomFieldUpdatesHash != null ? CustomFieldUpdatesHash.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (FlagsHash != null ? FlagsHash.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (TestCaseHash != null ? TestCaseHash.GetHashCode() : 0);
                return hashCode;
            }
        }

        /// <summary>
        /// Static object.Equals handles two nulls and a single null before the virtual Equals runs.
        /// </summary>
        public static bool operator ==(ScenarioSyncHash left, ScenarioSyncHash right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(ScenarioSyncHash left, ScenarioSyncHash right)
        {
            return !Equals(left, right);
        }
    }
}
