/*
 * Ordered list of the parameter values for one test case instance, with lookups by name as in a
 * dictionary.
 */
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.AzureDevOps.Analyzing;

public class TestCaseParameters : List<TestCaseParameterData>
{
    public IEnumerable<string> Keys => this.Select(p => p.ParameterName);

    /// <summary>
    /// Throws unless exactly one entry has this name; TryGetValue takes the first match instead and
    /// never throws.
    /// </summary>
    public string this[string parameterName] => this.Single(p => p.ParameterName.Equals(parameterName)).Value;

    public TestCaseParameters()
    {
    }

    public TestCaseParameters(IEnumerable<TestCaseParameterData> collection) : base(collection)
    {
    }

    public bool TryGetValue(string parameterName, out string value)
    {
        var parameterData = this.FirstOrDefault(p => p.ParameterName.Equals(parameterName));
        value = parameterData?.Value;
        return parameterData != null;
    }

    protected bool Equals(TestCaseParameters other)
    {
        // Order matters: the same entries in a different order are not equal.
        return this.SequenceEqual(other);
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != this.GetType()) return false;
        return Equals((TestCaseParameters)obj);
    }

    public override int GetHashCode()
    {
        // Count is a coarse hash but stays consistent with Equals, because equal sequences always
        // have equal counts.
        return this.Count;
    }
}
