/*
 * Defines scope membership by a tag on each test case, made of a fixed prefix and the
 * configuration key. Initialization adds the tag to the ignored test case tags and then loads the
 * test cases carrying it. Existing test cases get the tag added in memory as their fields are
 * updated. Added test cases not handled that way are loaded, tagged and saved during Update, which
 * marks the list dirty. Removals change nothing remotely.
 */
using System.Collections.Generic;
using System.Linq;
using BelroDor.Configuration;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;
using BelroDor.Expressions;

namespace BelroDor.Integration.RemoteScopes
{
    public class TagRemoteScope : ManagedListRemoteScopeBase
    {
        readonly IRemoteConnection _remoteConnection;
        /// <summary>
        /// Identifiers AddTestCaseIds must skip. It holds existing test cases seen in
        /// OnUpdateAdditionalFields and new ones registered through AddTestCase. It is never
        /// cleared.
        /// </summary>
        readonly HashSet<TestCaseIdentifier> _testCasesProcessed;
        /// <summary>
        /// Set when AddTestCaseIds saves a test case. SaveList resets it, but SaveListDryRun does
        /// not, so the flag stays true in dry-run mode.
        /// </summary>
        bool _isListDirty;

        public TagRemoteScope(IRemoteConnection _remoteConnection, IBelroDorTracer tracer, IBelroDorSettings settings, IManagedWorkItemSynchronizerManager synchronizerManager)
            : base(tracer, settings, synchronizerManager)
        {
            this._remoteConnection = _remoteConnection;
            _testCasesProcessed = new HashSet<TestCaseIdentifier>();
        }

        public override string Description => "Azure DevOps Tag scope";

        protected override bool IsListNew => false;
        protected override bool IsListDirty => _isListDirty;

        public string ScopeTag { get { return "belrodor:" + _settings.Configuration.ConfigurationKey; } }

        public override void InitializeScope()
        {
            ITagNameExpression includeTagExpression = TagNameExpressionParser.ParseExpression(ScopeTag);
            var syncSettings = _settings.AsSyncSettings();
            // The scope tag is combined into the ignored test case tags before the base loads the
            // list.
            syncSettings.IgnoredTestCaseTags = syncSettings.IgnoredTestCaseTags.Or(includeTagExpression, true);
            base.InitializeScope();
        }

        protected override IEnumerable<TestCaseIdentifier> InitializeList()
        {
            return _remoteConnection.IntegrationServices.GetTestCases(false, ScopeTag);
        }

        public override void OnUpdateAdditionalFields(ManagedWorkItemSynchronizer testCaseSynchronizer)
        {
            if (!(testCaseSynchronizer.Id is TestCaseIdentifier testCaseId))
            { return; }

            // New test cases are recorded only through AddTestCase when InitializedAsNew is set.
            if (!testCaseSynchronizer.IsNew)
            { _testCasesProcessed.Add(testCaseId); }

            EnsureScopeTag(testCaseSynchronizer);
        }

        private bool EnsureScopeTag(ManagedWorkItemSynchronizer testCaseSynchronizer)
        {
            // Exact string comparison. Returns true only when the tag was appended, and leaves
            // saving to the caller.
            if (testCaseSynchronizer.Tags.All(t => t != ScopeTag))
            {
                testCaseSynchronizer.SetTags(testCaseSynchronizer.Tags.AddAfter(ScopeTag).ToArray());
                return true;
            }

            return false;
        }

        public override void AddTestCase(ManagedWorkItemSynchronizer testCaseSynchronizer)
        {
            if (!(testCaseSynchronizer.Id is TestCaseIdentifier))
            { return; }

            if (testCaseSynchronizer.InitializedAsNew)
            { _testCasesProcessed.Add(testCaseSynchronizer.Id.AsTestCaseIdentifier()); }

            base.AddTestCase(testCaseSynchronizer);
        }

        protected override void AddTestCaseIds(IEnumerable<TestCaseIdentifier> testCaseIdentifiers)
        {
            // Example: added {5,6} with 5 already processed means only 6 is loaded. It is saved
            // only if its tag was missing.
            foreach (var testCaseId in testCaseIdentifiers.Except(_testCasesProcessed))
            {
                var testCaseSync = GetTestCase(testCaseId);
                if (testCaseSync != null && EnsureScopeTag(testCaseSync))
                {
                    _isListDirty = true;
                    _tracer.TraceInformation($"Ensuring scope tag for Test Case #{testCaseId}");
                    // This save runs during Update before the base checks IsDryRun.
                    testCaseSync.Save($"The Test Case was missing a scope tag, please make sure that the tag {ScopeTag} is not removed.");
                }
            }
        }

        protected override void SaveList()
        {
            // No remote list exists to store, so saving only clears the flag.
            _isListDirty = false;
        }

        /// <summary>
        /// Removed test cases keep their tag, because nothing is changed remotely.
        /// </summary>
        protected override void RemoveTestCaseFromList(TestCaseIdentifier testCaseIdentifier)
        {
        }
    }
}
