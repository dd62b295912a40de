/*
 * Extension methods that check a sync project's type name and narrow it to DotNetSyncProject for
 * SpecFlow or Reqnroll features. When the project does not match, they throw a BelroDorException
 * or return null.
 */
using System;
using BelroDor.Utils;

namespace BelroDor.Projects
{
    public static class SyncProjectExtensions
    {
        public static DotNetSyncProject? AsSpecFlowProject(this ISyncProject project, string? suggestion = null, bool throwIfNot = true)
        {
            // Both the runtime type and the type name must match, so a DotNetSyncProject of
            // another type is rejected too.
            if (!(project is DotNetSyncProject dotNetSyncProject && dotNetSyncProject.IsSpecFlowProject()))
            {
                // The suggestion is appended to the message; a null suggestion adds nothing.
                if (throwIfNot)
                    throw new BelroDorException(ErrorCode.ProjectNotSpecFlowProject, "The feature you requested can only be used for SpecFlow projects. " + suggestion);
                return null;
            }
            return dotNetSyncProject;
        }

        public static DotNetSyncProject AsDotNetProjectForSynchronizingAutomation(this ISyncProject project)
        {
            // Reqnroll is tried first, then SpecFlow; if neither matches, the result is null.
            return project.AsReqnrollProject(throwIfNot: false) ?? project.AsSpecFlowProject(throwIfNot: false);
        }

        public static DotNetSyncProject? AsReqnrollProject(this ISyncProject project, string? suggestion = null, bool throwIfNot = true)
        {
            if (!(project is DotNetSyncProject dotNetSyncProject && dotNetSyncProject.IsReqnrollProject()))
            {
                if (throwIfNot)
                    throw new BelroDorException(ErrorCode.ProjectNotReqnrollProject, "The feature you requested can only be used for Reqnroll projects. " + suggestion);
                return null;
            }
            return dotNetSyncProject;
        }

        public static bool IsSpecFlowProject(this ISyncProject project)
        {
            // The comparison ignores case, so "specflow" and "SPECFLOW" both match.
            return "SpecFlow".Equals(project.Type, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool IsReqnrollProject(this ISyncProject project)
        {
            return "Reqnroll".Equals(project.Type, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
