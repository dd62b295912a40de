/*
 * String constants, each equal to its own member name through nameof, naming the ways feature
 * files are located.
 */
namespace BelroDor.AzureDevOps.Configuration;

public static class FeatureFileSourceType
{
    public const string AutoDetect = nameof(AutoDetect);
    public const string ProjectFile = nameof(ProjectFile);
    public const string ListFile = nameof(ListFile);
    public const string StdIn = nameof(StdIn);
    public const string Folder = nameof(Folder);
}
