/*
 * Converts a configured result source into an absolute path by combining its base folder with its
 * value.
 */
namespace BelroDor.PublishTestResults;

using BelroDor.Configuration;
using BelroDor.IO;
using Path = BelroDor.IO.Path;

public static class TestResultSourceExtensions
{
    public static string? AsPath(this TestResultSource? source, IFileSystem fileSystem)
    {
        // A null source or a null value gives null rather than a path.
        if (source?.Value == null)
        {
            return null;
        }
        // Without a base folder the value is taken relative to ".", so the file system's current
        // directory decides the final path.
        return fileSystem.Path.GetFullPath(Path.Combine(source.BaseFolder ?? ".", source.Value));
    }
}
