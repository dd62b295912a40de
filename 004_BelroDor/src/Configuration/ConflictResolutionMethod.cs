/*
 * Ways to resolve a conflict, numbered implicitly from Interactive as zero to Error as five.
 */
using System;

namespace BelroDor.Configuration
{
    public enum ConflictResolutionMethod
    {
        Interactive,
        Overwrite,
        OverwriteWithWarning,
        Skip,
        SkipWithWarning,
        Error,

        #region Deprecated
        /// <summary>
        /// Both deprecated members direct callers to Overwrite but keep their own values, six and
        /// seven.
        /// </summary>
        [Obsolete("Use 'Overwrite' instead.")]
        ForceOverride,

        [Obsolete("Use 'Overwrite' instead.")]
        Ignore,
        #endregion
    }
}
