/*
 * Immutable id and name pair whose equality and hash code depend only on the id.
 */
namespace BelroDor.AzureDevOps.TfsIntegration.TypedWrappers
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
            // Id 5 with name "Windows" gives "#5 - Windows".
            return string.Format("#{0} - {1}", Id, Name);
        }

        /// <summary>
        /// Name is ignored, so two instances with the same id but different names are equal.
        /// </summary>
        protected bool Equals(TestRunConfiguration other)
        {
            return Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            if (obj.GetType() != GetType())
                return false;

            return Equals((TestRunConfiguration)obj);
        }

        public override int GetHashCode()
        {
            // The id itself is the hash, which matches the id-only equality.
            return Id;
        }
    }
}
