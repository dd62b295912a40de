/*
 * Immutable id and name of a test run configuration. Equality and hashing use only Id, so two
 * instances with the same Id but different names are equal; ToString gives e.g. "#3 - Windows".
 */
namespace BelroDor.Integration.AzureDevOps.TestRuns
{
    public class TestRunConfiguration
    {
        public int Id { get; }
        public string Name { get; }

        public TestRunConfiguration(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public override string ToString()
        {
            return $"#{Id} - {Name}";
        }

        protected bool Equals(TestRunConfiguration other)
        {
            return Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Exact type match is required, so a subclass instance never equals a base instance
            // with the same Id.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((TestRunConfiguration)obj);
        }

        public override int GetHashCode()
        {
            // Using Id as the hash keeps hashing consistent with the Id-only equality.
            return Id;
        }
    }
}
