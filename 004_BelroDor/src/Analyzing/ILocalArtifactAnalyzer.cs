using BelroDor.Plugins;

namespace BelroDor.Analyzing
{
    /// <summary>
    /// Reads the synchronizable content (<see cref="ArtifactSyncData"/>) of a local artifact.
    /// </summary>
    public interface ILocalArtifactAnalyzer : IService<LocalArtifactAnalyzerArgs>
    {
        ArtifactSyncData Analyze(LocalArtifactAnalyzerArgs args);
    }
}
