/*
 * Carries the running command's name together with the services its steps use: tracing, file
 * system, settings, tags and test result publishing.
 */
using BelroDor.Analyzing;
using BelroDor.IO;
using BelroDor.PublishTestResults;
using BelroDor.Tracing;

namespace BelroDor.Synchronization;

public interface ICommandContext
{
    string Command { get; }
    IBelroDorTracer Tracer { get; }
    IFileSystem FileSystem { get; }
    IBelroDorSettings Settings { get; }
    ITagServices TagServices { get; }
    IPublishTestResultContext PublishTestResultContext { get; }
}
