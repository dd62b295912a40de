/*
 * Stores a data row as an ordered list of name–value pairs, with lookups by parameter name. Names
 * are compared with string.Equals, so case matters.
 */
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Analyzing;

/// <summary>
/// One data row (example) of a data-driven test case; rows are equal when their values are equal
/// in order.
/// </summary>
public class TestCaseDataRow : List<TestCaseDataRowValue>
{
    public IEnumerable<string> ParameterNames => this.Select(p => p.ParameterName);

    /// <summary>
    /// Throws when the name is missing or appears more than once, unlike TryGetValue.
    /// </summary>
    public string this[string parameterName] => this.Single(p => p.ParameterName.Equals(parameterName)).Value;

    public TestCaseDataRow()
    {
    }

    public TestCaseDataRow(IEnumerable<TestCaseDataRowValue> collection) : base(collection)
    {
    }

    /// <summary>
    /// Returns the first value with that name, or false with a null value when no entry has it.
    /// </summary>
    public bool TryGetValue(string parameterName, out string value)
    {
        var parameterData = this.FirstOrDefault(p => p.ParameterName.Equals(parameterName));
        value = parameterData?.Value;
        return parameterData != null;
    }

    protected bool Equals(TestCaseDataRow other)
    {
        // Order matters: [a=1, b=2] does not equal [b=2, a=1].
        return this.SequenceEqual(other);
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        // The exact type is checked, so an instance of a derived row type never equals a plain
        // row.
        if (obj.GetType() != this.GetType()) return false;
        return Equals((TestCaseDataRow)obj);
    }

    public override int GetHashCode()
    {
        // Count alone is the hash, which stays consistent with Equals because equal rows have
        // equal lengths.
        return this.Count;
    }
}

/// <summary>
/// The value of one parameter in a <see cref="TestCaseDataRow"/>.
/// </summary>
public class TestCaseDataRowValue
{
    public string ParameterName { get; }

    public string Value { get; }

    public TestCaseDataRowValue(string parameterName, string value)
    {
        ParameterName = parameterName;
        Value = value;
    }

    protected bool Equals(TestCaseDataRowValue other)
    {
        // Name and value are both compared, with null equal to null.
        return ParameterName == other.ParameterName && Value == other.Value;
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != this.GetType()) return false;
        return Equals((TestCaseDataRowValue)obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            return ((ParameterName != null ? ParameterName.GetHashCode() : 0) * 397) ^ (Value != null ? Value.GetHashCode() : 0);
        }
    }
}
