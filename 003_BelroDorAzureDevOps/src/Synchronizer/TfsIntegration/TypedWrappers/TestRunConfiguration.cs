/*
 * Holds an immutable id and name for a test run configuration, displayed as "#id - name". Equality
 * requires the same runtime type and then compares only the id, and the hash code is the id, so
 * two instances with the same id but different names are equal and collapse into one set entry or
 * dictionary key.
 */
namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers
{
    public class TestRunConfiguration
    {
        public TestRunConfiguration(int id, string name)
        {
            this.Id = id;
            this.Name = name;
        }

        public int Id { get; }
        public string Name { get; }

        public override string ToString()
        {
            return $"#{this.Id} - {this.Name}";
        }

        protected bool Equals(TestRunConfiguration other)
        {
            return this.Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return this.Equals((TestRunConfiguration) obj);
        }

        public override int GetHashCode()
        {
            return this.Id;
        }
    }
}
