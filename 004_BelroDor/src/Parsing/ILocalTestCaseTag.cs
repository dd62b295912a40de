namespace BelroDor.Parsing;

public interface ILocalTestCaseTag
{
    /// <summary>
    /// The tag name without the leading @, e.g. "prefix:value".
    /// </summary>
    string Name { get; }
}
