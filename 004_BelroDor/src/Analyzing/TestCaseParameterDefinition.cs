/*
 * Names a test case parameter together with the name it has in its source, which defaults to the
 * same name; equality compares both names.
 */
namespace BelroDor.Analyzing;

public class TestCaseParameterDefinition
{
    public string ParameterName { get; }

    public string SourceParameterName { get; }

    public TestCaseParameterDefinition(string parameterName, string sourceParameterName = null)
    {
        ParameterName = parameterName;
        // E.g. new TestCaseParameterDefinition("x") has "x" as both names.
        SourceParameterName = sourceParameterName ?? parameterName;
    }

    protected bool Equals(TestCaseParameterDefinition other)
    {
        return ParameterName == other.ParameterName && SourceParameterName == other.SourceParameterName;
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != this.GetType()) return false;
        return Equals((TestCaseParameterDefinition)obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // A null ParameterName makes hashing throw a NullReferenceException.
            return (ParameterName.GetHashCode() * 397) ^ SourceParameterName.GetHashCode();
        }
    }
}
