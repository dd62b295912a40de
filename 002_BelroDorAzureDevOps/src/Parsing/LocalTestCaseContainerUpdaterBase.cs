/*
 * Base for updaters that write changes back into a test case container. Derived classes must
 * implement dirty tracking, flushing and setting a test case link. The three update operations
 * throw NotSupportedException unless a derived class overrides them, so callers can only use the
 * ones a concrete updater supports.
 */
using BelroDor.AzureDevOps.Analyzing;

namespace BelroDor.AzureDevOps.Parsing
{
    public abstract class LocalTestCaseContainerUpdaterBase : ILocalTestCaseContainerUpdater
    {
        public abstract bool IsDirty { get; }

        public abstract bool Flush();

        public abstract void SetTestCaseLink(ILocalTestCase localTestCase, TestCaseLink testCaseLink);

        public virtual void UpdateTestCaseLink(ILocalTestCase localTestCase, TestCaseLink oldTestCaseLink,
            TestCaseLink newTestCaseLink)
        {
            throw new System.NotSupportedException();
        }

        public virtual void UpdateArtifactLink(ILocalTestCase localTestCase, ArtifactLink oldArtifactLink,
            ArtifactLink newArtifactLink)
        {
            throw new System.NotSupportedException();
        }

        public virtual void UpdateLocalTestCase(ILocalTestCase localTestCase, TestCaseSourceData localTestCaseSource, TestCaseSourceData transformedRemoteTestCase,
            TestCaseLink testCaseLink)
        {
            throw new System.NotSupportedException();
        }
    }
}
