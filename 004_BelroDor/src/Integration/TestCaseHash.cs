/*
 * Holds a versioned hash value of a test case. Equality and the hash code use the value and the
 * version, while the removed-local-item flag is carried along but never compared.
 */
namespace BelroDor.Integration
{
    public class TestCaseHash
    {
        private readonly string _hashValue;

        public int HashVersion { get; }

        public bool IsRemovedLocalItemHash { get; }

        public TestCaseHash(int hashVersion, string hashValue, bool isRemovedLocalItemHash = false)
        {
            HashVersion = hashVersion;
            _hashValue = hashValue;
            IsRemovedLocalItemHash = isRemovedLocalItemHash;
        }

        /// <summary>
        /// Only the value is written, so hashes of different versions with the same value print
        /// alike although they are not equal.
        /// </summary>
        public override string ToString()
        {
            return _hashValue;
        }

        protected bool Equals(TestCaseHash other)
        {
            return string.Equals(_hashValue, other._hashValue) && HashVersion == other.HashVersion;
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            if (obj.GetType() != this.GetType())
                return false;

            return Equals((TestCaseHash)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Example: a null value with version 3 gives 0 * 397 ^ 3 = 3; unchecked lets the
                // multiplication wrap around instead of throwing.
                return ((_hashValue != null ? _hashValue.GetHashCode() : 0) * 397) ^ HashVersion;
            }
        }

        public static bool operator ==(TestCaseHash left, TestCaseHash right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(TestCaseHash left, TestCaseHash right)
        {
            return !Equals(left, right);
        }
    }
}
