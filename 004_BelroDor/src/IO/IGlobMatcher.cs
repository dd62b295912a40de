/*
 * Glob checks and matching; GetFiles returns relative paths unless asked otherwise.
 */
namespace BelroDor.IO
{
    public interface IGlobMatcher
    {
        bool IsGlob(string path);
        bool Match(string baseFolder, string glob, string filePath);
        string[] GetFiles(string baseFolder, string glob, bool returnFullPaths = false, bool sanitizeDirectorySeparatorChar = false);
    }
}
