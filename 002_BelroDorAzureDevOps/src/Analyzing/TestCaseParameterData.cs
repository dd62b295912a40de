/*
 * Pairs one parameter value with its name definition, which the constructor always creates; both
 * name properties read through that definition.
 */
namespace BelroDor.AzureDevOps.Analyzing;

public class TestCaseParameterData
{
    public string Value { get; }

    public TestCaseParameterDefinition ParameterDefinition { get; }

    public string ParameterName => ParameterDefinition.ParameterName;

    public string SourceParameterName => ParameterDefinition.SourceParameterName;

    public TestCaseParameterData(string parameterName, string value, string sourceParameterName = null)
    {
        ParameterDefinition = new TestCaseParameterDefinition(parameterName, sourceParameterName);
        Value = value;
    }

    protected bool Equals(TestCaseParameterData other)
    {
        // Two instances are equal when the value text and the definition are equal; Equals(object)
        // also requires the exact same runtime type.
        return Value == other.Value && Equals(ParameterDefinition, other.ParameterDefinition);
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != this.GetType()) return false;
        return Equals((TestCaseParameterData)obj);
    }

    public override int GetHashCode()
    {
        // unchecked lets the multiply-and-xor wrap on overflow instead of throwing; a null value
        // or definition hashes as 0.
        unchecked
        {
            return ((Value != null ? Value.GetHashCode() : 0) * 397) ^ (ParameterDefinition != null ? ParameterDefinition.GetHashCode() : 0);
        }
    }
}
