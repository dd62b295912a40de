/*
 * A value object that names a test suite by its name and identifier, used as the clone target when
 * the re-link task rewrites configuration. Both parts are required, and both take part in equality
 * and hashing.
 */
using System;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Tasks.ReLink
{
    public class TestSuiteConfigReference
    {
        public string Name { get; }
        public TestSuiteIdentifier Id { get; }

        public TestSuiteConfigReference(string name, TestSuiteIdentifier id)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Id = id ?? throw new ArgumentNullException(nameof(id));
        }

        /// <summary>
        /// Equal only when the names match ordinally and the identifiers are equal. The object
        /// override also requires the same runtime type, so an instance of a subclass never equals
        /// a base instance.
        /// </summary>
        protected bool Equals(TestSuiteConfigReference other)
        {
            return Name == other.Name && Id.Equals(other.Id);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((TestSuiteConfigReference) obj);
        }

        public override int GetHashCode()
        {
            // Multiplies the name hash before the XOR so that the two field hashes do not simply
            // cancel out. Overflow wraps in the default unchecked context.
            return (Name.GetHashCode() * 397) ^ Id.GetHashCode();
        }
    }
}
