/*
 * Wraps a single hash string as a value object. Equality and hashing use an ordinal comparison of
 * the stored text, and Parse trims surrounding whitespace, so a value split out of a composite
 * string compares equal to a freshly computed one.
 */
using System;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Diff
{
    public class TestCaseHash
    {
        /// <summary>
        /// Fixed sentinel instance, shared as the test-case part of
        /// ScenarioSyncHash.RemovedLocalItemHash.
        /// </summary>
        public static readonly TestCaseHash RemovedLocalItemHash = new TestCaseHash("0000180E4CE2E5FB417798BB2C419051");
        private readonly string _hashValue;

        public TestCaseHash(string hashValue)
        {
            _hashValue = hashValue;
        }

        public override string ToString()
        {
            return _hashValue;
        }

        protected bool Equals(TestCaseHash other)
        {
            return string.Equals(_hashValue, other._hashValue);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((TestCaseHash) obj);
        }

        public override int GetHashCode()
        {
            return _hashValue.GetHashCode();
        }

        public static bool operator ==(TestCaseHash left, TestCaseHash right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(TestCaseHash left, TestCaseHash right)
        {
            return !Equals(left, right);
        }

        public static TestCaseHash Parse(string value)
        {
            // Only whitespace is removed and the text is otherwise kept, letter case included, so
            // "ab" and "AB" stay unequal.
            return new TestCaseHash(value.Trim());
        }
    }
}
