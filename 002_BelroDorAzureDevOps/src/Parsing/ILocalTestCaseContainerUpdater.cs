using BelroDor.AzureDevOps.Analyzing;

namespace BelroDor.AzureDevOps.Parsing;

/// <summary>
/// Provides methods for updating an existing local test case container file (feature file in Gherkin),
/// e.g. tagging the scenarios after the synchronization.
/// </summary>
public interface ILocalTestCaseContainerUpdater
{
    /// <summary>
    /// Indicates whether the container has been updated and is in a dirty state (not yet flushed).
    /// </summary>
    bool IsDirty { get; }

    /// <summary>
    /// Updates the container with the collected updates.
    /// </summary>
    /// <returns><c>true</c>, if the container was updated, <c>false</c> if the container did not need to be updated.</returns>
    bool Flush();

    /// <summary>
    /// Per the summary above, these calls collect changes that reach the container only on Flush.
    /// </summary>
    void SetTestCaseLink(ILocalTestCase localTestCase, TestCaseLink testCaseLink);

    void UpdateTestCaseLink(ILocalTestCase localTestCase, TestCaseLink oldTestCaseLink, TestCaseLink newTestCaseLink);

    /// <summary>
    /// Like UpdateTestCaseLink, but for artifact links, taking both the old and the new value.
    /// </summary>
    void UpdateArtifactLink(ILocalTestCase localTestCase, ArtifactLink oldArtifactLink, ArtifactLink newArtifactLink);

    void UpdateLocalTestCase(ILocalTestCase localTestCase, TestCaseSourceData localTestCaseSource, TestCaseSourceData transformedRemoteTestCase, TestCaseLink testCaseLink);
}
