/*
 * Extension methods that reach the concrete CommandContext behind the interface, failing with a
 * BelroDor error for any other implementation, and use it to get integration services or record
 * inherited links.
 */
using BelroDor.Analyzing;
using BelroDor.Integration;
using BelroDor.Utils;

namespace BelroDor.Synchronization;

public static class SynchronizationContextExtensions
{
    public static CommandContext AsCommandContext(this ICommandContext context)
    {
        if (context is not CommandContext commandContext)
            throw new BelroDorException(ErrorCode.InstanceIsNotACommandContext, "The synchronization context is not an CommandContext.");

        return commandContext;
    }

    /// <summary>
    /// Requires a remote connection to be set on the context; before that, an error is thrown
    /// instead of null being returned.
    /// </summary>
    public static IIntegrationServices GetIntegrationServices(this ICommandContext context)
    {
        var remoteConnection = context.AsCommandContext().RemoteConnection;
        if (remoteConnection == null)
            throw new BelroDorException(ErrorCode.IntegrationServiceNotAvailable, $"IIntegrationServices is not available on the synchronization context");

        return remoteConnection.IntegrationServices;
    }

    /// <summary>
    /// Appends the link to the path's list and creates a one-element list for a new path; repeated
    /// registrations are kept as duplicates.
    /// </summary>
    public static void RegisterInheritedLink(this ICommandContext context, string path, LinkData linkData, bool isReadOnlyTarget)
    {
        context.AsCommandContext().InheritedTestCaseLinks.AddOrUpdate(path, _ => [new(linkData, isReadOnlyTarget)], (_, list) => list.Add(new(linkData, isReadOnlyTarget)));
    }
}
