/*
 * Tracks which test cases belong to a list-based remote scope and works out additions, kept items
 * and removals over a synchronization run. Subclasses load and store the actual list.
 * InitializeScope loads the current identifiers. Callers then register synchronized test cases
 * through AddTestCase or DoNotRemoveTestCase, which move identifiers from remaining to kept or
 * queue new ones. Update pushes the additions and treats whatever is still remaining as removals.
 * It drops identifiers that failed to load, saves unless in dry-run mode, and rebuilds the
 * in-scope set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.Configuration;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.RemoteScopes
{
    public abstract class ManagedListRemoteScopeBase : IRemoteScope
    {
        protected readonly IBelroDorTracer _tracer;
        protected readonly IManagedWorkItemSynchronizerManager SynchronizerManager;
        protected readonly IBelroDorSettings _settings;

        /// <summary>
        /// Work items registered but not in scope. It holds at most one entry per identifier.
        /// </summary>
        readonly List<ManagedWorkItem> _testCasesToAdd;
        /// <summary>
        /// Identifiers held by the scope at the last initialization or update.
        /// </summary>
        readonly List<TestCaseIdentifier> _testCasesInScope;
        /// <summary>
        /// Starts as a copy of the in-scope set and shrinks as test cases are registered. Whatever
        /// is left when Update runs is handled as a removal.
        /// </summary>
        readonly List<TestCaseIdentifier> _remainingTestCases;
        /// <summary>
        /// Registered identifiers that were already in scope.
        /// </summary>
        readonly HashSet<TestCaseIdentifier> _testCasesKept;
        /// <summary>
        /// Synchronizers removed by Update calls with applyRemoves. Update does not clear it; only
        /// the public InitializeScope does.
        /// </summary>
        readonly List<ManagedWorkItemSynchronizer> _removedTestCases;
        /// <summary>
        /// Identifiers whose test case failed to load in GetTestCase. Update removes them from the
        /// list.
        /// </summary>
        readonly List<TestCaseIdentifier> _invalidTestCases;

        protected ManagedListRemoteScopeBase(IBelroDorTracer tracer, IBelroDorSettings settings, IManagedWorkItemSynchronizerManager synchronizerManager)
        {
            _tracer = tracer ?? throw new ArgumentNullException(nameof(tracer));
            SynchronizerManager = synchronizerManager ?? throw new ArgumentNullException(nameof(synchronizerManager));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));

            _testCasesToAdd = new List<ManagedWorkItem>();
            _testCasesInScope = new List<TestCaseIdentifier>();
            _remainingTestCases = new List<TestCaseIdentifier>();
            _testCasesKept = new HashSet<TestCaseIdentifier>();
            _removedTestCases = new List<ManagedWorkItemSynchronizer>();
            _invalidTestCases = new List<TestCaseIdentifier>();
        }
        
        protected BelroDorConfiguration Configuration => _settings.Configuration; 

        /// <summary>
        /// IsDirty also counts pending removals and unloadable entries. IsDirtyWithoutRemoves
        /// ignores both.
        /// </summary>
        public bool IsDirty => IsListNew || IsListDirty || _testCasesToAdd.Any() || _remainingTestCases.Any() || _invalidTestCases.Any();
        public bool IsDirtyWithoutRemoves => IsListDirty || IsListNew || _testCasesToAdd.Any();
        public abstract string Description { get; }
        protected abstract bool IsListNew { get; }
        /// <summary>
        /// With the default false, Update never saves and always returns false unless a subclass
        /// tracks its own changes.
        /// </summary>
        protected virtual bool IsListDirty => false;

        public virtual int TestCaseCount => _testCasesInScope.Count;

        protected virtual string GetRemoveHintMessage(ManagedWorkItemSynchronizer[] removedTestCases)
        {
            return null;
        }

        public virtual void InitializeScope()
        {
            IEnumerable<TestCaseIdentifier> testCases = InitializeList();
            InitializeScope(testCases);
        }

        protected abstract IEnumerable<TestCaseIdentifier> InitializeList();

        public virtual void OnUpdateAdditionalFields(ManagedWorkItemSynchronizer testCaseSynchronizer)
        { }

        /// <summary>
        /// Passing false keeps the removal history across the reset that Update performs.
        /// </summary>
        void InitializeScope(IEnumerable<TestCaseIdentifier> testCaseList, bool clearRemovedTestCases = true)
        {
            _testCasesInScope.Clear();
            _testCasesInScope.AddRange(testCaseList);
            _remainingTestCases.Clear();
            _remainingTestCases.AddRange(_testCasesInScope);
            _testCasesToAdd.Clear();
            _testCasesKept.Clear();
            _invalidTestCases.Clear();
            if (clearRemovedTestCases)
            { _removedTestCases.Clear(); }
        }
       
        /// <summary>
        /// On a load failure it returns null, records the identifier as invalid and traces a
        /// warning instead of throwing.
        /// </summary>
        protected ManagedWorkItemSynchronizer GetTestCase(TestCaseIdentifier id)
        {
            try
            {
                return SynchronizerManager.OpenTestCase(id);
            }
            catch (BelroDorException e)
            {
                _invalidTestCases.Add(id);
                _tracer.LogVerbose($"Unable to load Test Case #{id} from remote scope.", e);
                _tracer.TraceWarning(WarningCode.UnableToSynchronizeTestCase,
                    $"Unable to load Test Case #{id} that has been included in the remote scope. It will be removed from the remote scope.");
                return null;
            }
        }

        public IEnumerable<TestCaseIdentifier> GetTestCasesInScope()
        {
            return _testCasesInScope;
        }

        public ManagedWorkItemSynchronizer[] GetRemainingTestCases()
        {
            // Each call loads every remaining test case again. Each failed load appends that
            // identifier to _invalidTestCases on that call.
            return _remainingTestCases.Select(GetTestCase).Where(tc => tc != null).ToArray();
        }

        public ManagedWorkItemSynchronizer[] GetRemovedTestCases()
        {
            return _removedTestCases.ToArray();
        }

        /// <summary>
        /// Returns true only when IsListDirty holds after adds and removes. So a subclass's
        /// AddTestCaseIds or RemoveTestCaseFromList must raise that flag for a save to happen.
        /// </summary>
        public bool Update(bool applyRemoves, out string updateMessage, out string hintMessage, Action<ManagedWorkItemSynchronizer> onRemoveTestCase = null)
        {
            hintMessage = null;
            updateMessage = $"{Description} is up-to-date.";

            if (!IsDirty)
            { return false; }

            // Read before saving, because saving may change IsListNew.
            bool isNew = IsListNew;
            _tracer.LogVerbose($"Adding {_testCasesToAdd.Count} test cases to {Description}");
            if (_testCasesToAdd.Any())
            {
                // Work items whose identifier is not a TestCaseIdentifier are skipped.
                var knownTestCases = _testCasesToAdd.Select(tc => tc.Identifier).OfType<TestCaseIdentifier>();
                AddTestCaseIds(knownTestCases);
            }

            // Order is additions first, then remaining test cases, then invalid ones. Invalid
            // entries found while loading the remaining test cases are therefore included.
            ProcessRemainingTestCases(onRemoveTestCase, applyRemoves, out hintMessage);
            ProcessInvalidTestCases();

            bool updated = IsListDirty;
            if (!updated)
            { _tracer.LogVerbose($"No actual changes required for the {Description}."); }
            else if (_settings.IsDryRun)
            { SaveListDryRun(); }
            else
            { SaveList(); }
            
            // Example: scope {1,2,3}, 1 kept, 4 added, 2 and 3 remaining, and 3 failed to load.
            // Without applyRemoves the next scope is {1,4,2}. With applyRemoves it is {1,4}.
            IEnumerable<TestCaseIdentifier> testCasesInScope = _testCasesKept.Concat(_testCasesToAdd.Select(tc => tc.Identifier).OfType<TestCaseIdentifier>());
            if (!applyRemoves)
            { testCasesInScope = testCasesInScope.Concat(_remainingTestCases.Except(_invalidTestCases)); }

            InitializeScope(testCasesInScope, false);
            if (updated)
            { updateMessage = $"{Description} {(isNew ? "created" : "updated")}."; }

            return updated;
        }

        protected virtual void SaveListDryRun()
        {
            _tracer.TraceInformation($"Skip saving {Description} because dry-run mode is enabled.");
        }

        protected abstract void AddTestCaseIds(IEnumerable<TestCaseIdentifier> testCaseIdentifiers);
        protected abstract void SaveList();
        
        /// <summary>
        /// The callback runs for each remaining test case even when applyRemoves is false. Callers
        /// can therefore act on unmatched test cases without removing them.
        /// </summary>
        void ProcessRemainingTestCases(Action<ManagedWorkItemSynchronizer> onRemoveTestCase, bool applyRemoves, out string hintMessage)
        {
            hintMessage = null;
            var remainingTestCaseSynchronizers = GetRemainingTestCases();
            if (remainingTestCaseSynchronizers.Length == 0)
            { return; }

            if (applyRemoves)
            { _tracer.LogVerbose($"Removing {remainingTestCaseSynchronizers.Length} test cases from {Description}"); }

            // Filters on the loaded synchronizer's own Id, not on the stored identifier.
            foreach (var tcSync in remainingTestCaseSynchronizers.Where(tc => tc.Id is TestCaseIdentifier))
            {
                if (applyRemoves)
                {
                    _removedTestCases.Add(tcSync);
                    RemoveTestCaseFromList(tcSync.Id.AsTestCaseIdentifier());
                }

                onRemoveTestCase?.Invoke(tcSync);
            }

            // The hint is built from all loaded remaining test cases, not only the filtered ones.
            if (applyRemoves)
            { hintMessage = GetRemoveHintMessage(remainingTestCaseSynchronizers); }
        }

        void ProcessInvalidTestCases()
        {
            if (_invalidTestCases.Count == 0)
            { return; }

            foreach (var testCaseId in _invalidTestCases)
            { RemoveTestCaseFromList(testCaseId); }
        }

        protected abstract void RemoveTestCaseFromList(TestCaseIdentifier testCaseIdentifier);

        /// <summary>
        /// Returns false without any change if the identifier is unknown or already kept.
        /// </summary>
        public bool DoNotRemoveTestCase(TestCaseIdentifier testCaseId)
        {
            int index = _remainingTestCases.FindIndex(id => id == testCaseId);
            if (index >= 0)
            {
                _remainingTestCases.RemoveAt(index);
                _testCasesKept.Add(testCaseId);
                return true;
            }

            return false;
        }

        public virtual void AddTestCase(ManagedWorkItemSynchronizer testCaseSynchronizer)
        {
            if (testCaseSynchronizer == null)
            { throw new ArgumentNullException(nameof(testCaseSynchronizer)); }

            // Only saved synchronizers are accepted. Identifiers that are not test case
            // identifiers are silently ignored below.
            if (testCaseSynchronizer.IsDirty)
            { throw new ArgumentException("testCase must be saved", nameof(testCaseSynchronizer)); }

            if (!(testCaseSynchronizer.Id is TestCaseIdentifier testCaseId))
            { return; }

            // An in-scope identifier moves to kept. Otherwise, unless already kept, any queued
            // entry with the same identifier is replaced by the current work item.
            int index = _remainingTestCases.FindIndex(id => id == testCaseId);
            if (index >= 0)
            {
                _remainingTestCases.RemoveAt(index);
                _testCasesKept.Add(testCaseId);
            }
            else
            {
                if (!_testCasesKept.Contains(testCaseId))
                {
                    index = _testCasesToAdd.FindIndex(tc => tc.Identifier == testCaseId);
                    if (index >= 0)
                    { _testCasesToAdd.RemoveAt(index); }

                    _testCasesToAdd.Add(testCaseSynchronizer.WorkItem);
                }
            }

            _tracer.LogVerbose($"Test case {testCaseSynchronizer.Id} registered to {Description}");
        }
    }
}
