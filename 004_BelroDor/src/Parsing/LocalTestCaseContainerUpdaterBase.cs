/*
 * Gives each updater operation a default: SetTestCaseLink and the dirty/flush pair are abstract,
 * and every other edit throws NotSupportedException until a subclass overrides it. An updater
 * therefore implements only the edits it can perform, and a caller learns of an unsupported edit
 * from the exception rather than from a silent no-op.
 */
using System;
using BelroDor.Analyzing;
using BelroDor.Synchronization;

#nullable enable

namespace BelroDor.Parsing
{
    /// <summary>
    /// Represents an abstract base class for local test case container updaters.
    /// </summary>
    public abstract class LocalTestCaseContainerUpdaterBase : ILocalTestCaseContainerUpdater
    {
        public abstract bool IsDirty { get; }

        /// <summary>
        /// Returns whether anything was written; CodeFileLocalTestCaseUpdater returns false when
        /// nothing was dirty.
        /// </summary>
        public abstract bool Flush();

        /// <inheritdoc />
        public abstract void SetTestCaseLink(ILocalTestCase localTestCase, TestCaseLink testCaseLink);

        /// <inheritdoc />
        public virtual void UpdateTestCaseLink(ILocalTestCase localTestCase, TestCaseLink oldTestCaseLink, TestCaseLink? newTestCaseLink)
        {
            throw new NotSupportedException("Changing Test Case link tag in local test case source file is not supported.");
        }

        /// <inheritdoc />
        public virtual void UpdateArtifactLink(ILocalTestCase localTestCase, ArtifactLink oldArtifactLink, ArtifactLink? newArtifactLink)
        {
            throw new NotSupportedException("Changing artifact link tag in local test case source file is not supported.");
        }

        /// <inheritdoc />
        public virtual void UpdateLocalTestCase(ILocalTestCase localTestCase, TestCaseSourceData localTestCaseSource, TestCaseSourceData? transformedRemoteTestCase,
            TestCaseLink testCaseLink, ArtifactLink[]? artifactLinks = null)
        {
            throw new NotSupportedException("Updating local test case source is not supported.");
        }
    }
}
