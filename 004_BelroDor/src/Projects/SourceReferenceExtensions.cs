using BelroDor.Configuration;
using BelroDor.IO;
using BelroDor.Utils;

namespace BelroDor.Projects
{
    public static class SourceReferenceExtensions
    {
        /// <summary>
        /// Only references that are source files pass; anything else, including null, raises an
        /// error that names the path or "N/A".
        /// </summary>
        public static ISourceFile AsSourceFile(this ISourceReference sourceReference)
        {
            if (sourceReference is ISourceFile sourceFile)
                return sourceFile;
            throw new BelroDorException(ErrorCode.ProjectServiceNotFound, "The source reference is not a source file: " + (sourceReference?.ProjectRelativePath ?? "N/A"));
        }

        /// <summary>
        /// Unlike the helpers below, this one requires a source file and throws otherwise.
        /// </summary>
        public static string GetFileName(this ISourceReference sourceReference) => Path.GetFileName(sourceReference.AsSourceFile().ProjectRelativePath);
        public static string GetName(this ISourceReference sourceReference) => sourceReference.ProjectRelativePath.GetName();

        public static string GetNameWithoutExtension(this ISourceReference sourceReference) =>
            sourceReference.ProjectRelativePath.GetNameWithoutExtension();

        public static string GetFolder(this ISourceReference sourceReference) => sourceReference.ProjectRelativePath.GetFolder();
    }
}
