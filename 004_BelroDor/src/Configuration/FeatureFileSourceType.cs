using System;

namespace BelroDor.Configuration
{
    /// <summary>
    /// Defines the different options for defining feature file sources.
    /// </summary>
    public static class FeatureFileSourceType
    {
        /// <summary>
        /// Enables automatic detection of project files or feature folders.
        /// </summary>
        public const string AutoDetect = "AutoDetect";

        /// <summary>
        /// Sets the configured feature file source to a project file path.
        /// </summary>
        public const string ProjectFile = "ProjectFile";

        /// <summary>
        /// Sets the configured feature file source to a folder.
        /// </summary>
        public const string Folder = "Folder";
        
        /// <summary>
        /// Sets the configured feature file source to a file that contains the feature files list.
        /// </summary>
        [Obsolete("Use 'Folder' instead (#587)")]
        public const string ListFile = "ListFile";

        /// <summary>
        /// Sets the configured feature file source to the list provided using the standard input. 
        /// </summary>
        [Obsolete("Use 'Folder' instead (#587)")]
        public const string StdIn = "StdIn";
    }
}
