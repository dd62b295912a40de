/*
 * Bundles read-only settings, tracer and tag services; only the publish-result context has a
 * setter, so it can be assigned later.
 */
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.PublishTestResults;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.Synchronization;

public interface ISynchronizationContext
{
    public ISyncSettings Settings { get; }

    public IBelroDorTracer Tracer { get; }

    public ITagServices TagServices { get; }

    public PublishTestResultContext PublishTestResultContext { get; set; }
}
