using BelroDor.Utils;

namespace BelroDor.Synchronization;

public static class ArtifactSyncContextExtensions
{
    public static ArtifactSyncContext AsArtifactSyncContext(this IArtifactSyncContext context)
    {
        // Callers holding only the interface need the concrete type; any other implementation
        // fails with a BelroDor error rather than a cast exception.
        if (context is not ArtifactSyncContext asyncContext)
            throw new BelroDorException(ErrorCode.InstanceIsNotAnArtifactSyncContext, "The synchronization context is not an ArtifactSyncContext.");

        return asyncContext;
    }
}
