/*
 * String names of remote scope kinds, each built with nameof, so it equals its member name.
 */
namespace BelroDor.Configuration;

public static class RemoteScopeType
{
    /// <summary>
    /// Because of nameof, renaming a member here also changes the string that callers compare
    /// against.
    /// </summary>
    public const string Unspecified = nameof(Unspecified);
    public const string None = nameof(None);
    public const string TestSuite = nameof(TestSuite);
    public const string ManagedQuery = nameof(ManagedQuery);
    public const string Project = nameof(Project);
    public const string Tag = nameof(Tag);
}
