/*
 * Base class for synchronizers that holds the services they share and supplies the steps for
 * comparing a local test case with its remote counterpart. A derived synchronizer opens the remote
 * test case through the test case manager. It builds local source data with an analyzer picked per
 * test case and parses remote source data using the local container's keyword parser. Attachment
 * checksums are filled in while the local source data is built. Data returned by
 * GetLocalTestCaseSource therefore already carries them when it is hashed with
 * CalculateLocalTestCaseHash.
 */
using System;
using BelroDor.AzureDevOps.TfsIntegration.Diff;
using BelroDor.AzureDevOps.TfsIntegration;
using System.Diagnostics;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Synchronization;

public abstract class SynchronizerBase
{
    protected readonly SyncSettings _settings;
    protected readonly TagServices TagServices;
    protected readonly TestCaseManager _testCaseManager;
    protected readonly BelroDorTracer _tracer;
    protected readonly ActionDetector _actionDetector;
    protected readonly TestCaseFormatter _testCaseFormatter;
    private readonly LocalTestCaseAnalyzerProvider _localTestCaseAnalyzerProvider;
    protected readonly ITestCaseSyncHashCalculator TestCaseSyncHashCalculator;
    protected readonly RemoteTestCaseParser _remoteTestCaseParser;

    protected SynchronizerBase(SyncSettings settings, TagServices tagServices, TestCaseManager testCaseManager, BelroDorTracer tracer, ActionDetector actionDetector, TestCaseFormatter testCaseFormatter, LocalTestCaseAnalyzerProvider localTestCaseAnalyzerProvider, ITestCaseSyncHashCalculator testCaseSyncHashCalculator, RemoteTestCaseParser remoteTestCaseParser)
    {
        _settings = settings;
        TagServices = tagServices;
        _testCaseManager = testCaseManager;
        _tracer = tracer;
        _actionDetector = actionDetector;
        _testCaseFormatter = testCaseFormatter;
        _localTestCaseAnalyzerProvider = localTestCaseAnalyzerProvider;
        TestCaseSyncHashCalculator = testCaseSyncHashCalculator;
        _remoteTestCaseParser = remoteTestCaseParser;
    }

    protected TestCaseSynchronizer OpenTestCaseSynchronizer(TestCaseIdentifier testCaseId)
    {
        // Only exceptions that EventTracker classifies as normal errors are wrapped with the test
        // case id; any other exception propagates unchanged.
        try
        {
            return _testCaseManager.Open(testCaseId);
        }
        catch (Exception ex) when (EventTracker.IsNormalError(ex))
        {
            throw new BelroDorException(string.Format("Unable to find existing test case #{0}", testCaseId), ex);
        }
    }

    protected TestCaseSourceData GetLocalTestCaseSource(TestCaseSyncContext testCaseSyncContext)
    {
        var args = new LocalTestCaseAnalyzerArgs(testCaseSyncContext.LocalTestCase, testCaseSyncContext);
        // The same args object serves both to select the analyzer from the provider and as that
        // analyzer's input.
        var localTestCaseSource = _localTestCaseAnalyzerProvider.GetService(args, true).Analyze(args);
        CalculateAttachmentCheckSums(localTestCaseSource);
        return localTestCaseSource;
    }

    private void CalculateAttachmentCheckSums(TestCaseSourceData localTestCaseSource)
    {
        // Returns at once when attachment synchronization is disabled in configuration or the test
        // case has no attached files.
        if (!_settings.Configuration.Synchronization.Attachments.Enabled || localTestCaseSource.AttachedFiles.Length == 0)
            return;
        var stopwatch = new Stopwatch();
        stopwatch.Start();
        foreach (var attachedFileData in localTestCaseSource.AttachedFiles)
        {
            // Checksums already present are kept and the source data is changed in place, so a
            // repeated call only reads files whose checksum is still missing.
            if (attachedFileData.FileChecksum == null)
                attachedFileData.FileChecksum = ChecksumCalculator.GetChecksum(attachedFileData.FilePath);
        }
        stopwatch.Stop();
        // The elapsed time is traced only when hashing took at least 100 ms, so quick runs add
        // nothing to the trace.
        if (stopwatch.ElapsedMilliseconds >= 100)
        {
            _tracer.TraceInformation($"Calculating attachment checksums took {stopwatch.ElapsedMilliseconds}ms.");
        }
    }

    protected TestCaseSourceData GetRemoteTestCaseSource(TestCaseSyncContext testCaseSyncContext, TestCaseSynchronizer testCaseSynchronizer)
    {
        // Remote steps are parsed with the keyword parser of the local test case container, which
        // ties the remote reading to the local container's keywords.
        var remoteTestCaseSource = _remoteTestCaseParser.ParseSourceData(testCaseSynchronizer.TestCase, testCaseSyncContext.LocalTestCaseContainer.KeywordParser);
        return remoteTestCaseSource;
    }

    protected TestCaseHash CalculateLocalTestCaseHash(TestCaseSourceData localTestCaseSource)
    {
        return TestCaseSyncHashCalculator.CalculateForLocal(localTestCaseSource, null);
    }
}
