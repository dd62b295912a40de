/*
 * Shared base for synchronizers, holding the injected services and settings that derived parts
 * use. It opens work item synchronizers through the manager and turns ordinary failures into a
 * not-found error. Local sync data comes from picking an analyzer for the artifact and then
 * filling in missing attachment checksums. Remote sync data comes from the remote test case parser
 * with the source document's keyword parser, and local hashes come from the hash calculator.
 */
using System;
using System.Diagnostics;
using BelroDor.Analyzing;
using BelroDor.Integration;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.IO;
using BelroDor.Parsing;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Synchronization
{
    public abstract partial class SynchronizerBase
    {
        private readonly LocalArtifactAnalyzerProvider _localArtifactAnalyzerProvider;
        protected readonly BelroDorSettings Settings;
        protected readonly TagServices TagServices;
        protected readonly IManagedWorkItemSynchronizerManager SynchronizerManager;
        protected readonly BelroDorTracer Tracer;
        protected readonly ActionDetector ActionDetector;
        protected readonly ITestCaseFormatter TestCaseFormatter;
        protected readonly ISyncHashCalculator SyncHashCalculator;
        protected readonly IRemoteTestCaseParser RemoteTestCaseParser;
        protected readonly RelationTypes RelationTypes;

        protected SynchronizerBase(
            BelroDorSettings settings, TagServices tagServices, IManagedWorkItemSynchronizerManager synchronizerManager,
            BelroDorTracer tracer, ActionDetector actionDetector, ITestCaseFormatter testCaseFormatter,
            LocalArtifactAnalyzerProvider _localArtifactAnalyzerProvider,
            ISyncHashCalculator syncHashCalculator, IRemoteTestCaseParser remoteTestCaseParser,
            RelationTypes relationTypes, IFileSystem fileSystem)
        {
            this._localArtifactAnalyzerProvider = _localArtifactAnalyzerProvider;
            this.FileSystem = fileSystem;
            Settings = settings;
            TagServices = tagServices;
            SynchronizerManager = synchronizerManager;
            Tracer = tracer;
            ActionDetector = actionDetector;
            this.TestCaseFormatter = testCaseFormatter;
            this.SyncHashCalculator = syncHashCalculator;
            RemoteTestCaseParser = remoteTestCaseParser;
            RelationTypes = relationTypes;
        }

        protected IFileSystem FileSystem { get; }

        /// <summary>
        /// Test cases always open with the Tests relation type and the manager's test case work
        /// item type, independent of any sync context.
        /// </summary>
        protected ManagedWorkItemSynchronizer OpenTestCaseSynchronizer(TestCaseIdentifier testCaseId)
        {
            return OpenWorkItemSynchronizerInternal(testCaseId, this.RelationTypes.TestsRelationType, SynchronizerManager.GetTestCaseWorkItemType());
        }

        /// <summary>
        /// Here the relation type and the work item type are resolved from the sync context rather
        /// than fixed.
        /// </summary>
        protected ManagedWorkItemSynchronizer OpenWorkItemSynchronizer(ManagedWorkItemIdentifier id, ArtifactSyncContext artifactSyncContext)
        {
            return OpenWorkItemSynchronizerInternal(id, GetDefaultRelationType(artifactSyncContext), GetWorkItemType(artifactSyncContext));
        }

        private ManagedWorkItemSynchronizer OpenWorkItemSynchronizerInternal(ManagedWorkItemIdentifier id, RelationType defaultRelationType, ManagedWorkItemType workItemType)
        {
            try
            {
                return SynchronizerManager.Open(id, workItemType, defaultRelationType);
            }
            catch (Exception ex) when (ex.IsNormalError())
            {
                throw new BelroDorException(ErrorCode.CouldNotFindWorkItem, $"Unable to find existing {workItemType} #{id}.", ex);
            }
        }

        public ArtifactSyncData GetArtifactSyncData(ArtifactSyncContext artifactSyncContext)
        {
            var localArtifactAnalyzerArgs = new LocalArtifactAnalyzerArgs(artifactSyncContext.LocalArtifact, artifactSyncContext);
            // Passing throwErrorWhenMissing: true makes a missing analyzer for this artifact an
            // error instead of a null result.
            var localArtifactAnalyzer = this._localArtifactAnalyzerProvider.GetService(localArtifactAnalyzerArgs, throwErrorWhenMissing: true);
            var localArtifactSyncData = localArtifactAnalyzer.Analyze(localArtifactAnalyzerArgs);

            // Checksums are filled in after analysis, so callers receive data with checksums
            // already set.
            CalculateAttachmentCheckSums(localArtifactSyncData);

            return localArtifactSyncData;
        }

        private void CalculateAttachmentCheckSums(ArtifactSyncData localArtifactSyncData)
        {
            // There is nothing to do when attachment sync is off or the artifact has no attached
            // files.
            if (!Settings.Configuration.Synchronization.Attachments.Enabled ||
                localArtifactSyncData.AttachedFiles.Length == 0)
            {
                return;
            }

            var stopper = new Stopwatch();
            stopper.Start();
            foreach (var af in localArtifactSyncData.AttachedFiles)
            {
                // Only files without a checksum are computed; checksums the analyzer already set
                // are kept.
                af.FileChecksum ??= ChecksumCalculator.GetChecksum(af.FilePath, FileSystem);
            }
            stopper.Stop();
            // Timing is traced only from 100 ms up, e.g. 250 ms is reported and 99 ms is not.
            if (stopper.ElapsedMilliseconds >= 100)
            {
                Tracer.TraceInformation($"Calculating attachment checksums took {stopper.ElapsedMilliseconds}ms.");
            }
        }

        protected ArtifactSyncData GetRemoteArtifactSyncData(ArtifactSyncContext artifactSyncContext, ManagedWorkItemSynchronizer testCaseSynchronizer)
        {
            // Remote steps and titles are read with the keyword parser of the local source
            // document.
            return this.RemoteTestCaseParser.ParseSourceData(testCaseSynchronizer.WorkItem, artifactSyncContext.SourceDocument.KeywordParser);
        }

        protected TestCaseHash CalculateLocalArtifactHash(ArtifactSyncData localArtifactSyncData)
        {
            return SyncHashCalculator.CalculateForLocal(localArtifactSyncData);
        }
    }
}
