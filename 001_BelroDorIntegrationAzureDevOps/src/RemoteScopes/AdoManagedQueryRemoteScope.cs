/*
 * Keeps a set of test case identifiers as a saved Azure DevOps query whose WIQL lists their IDs in
 * one IN clause. InitializeList resolves the shared root folder and looks up the query. It then
 * reads the IDs back out of the query's WIQL as the original set. Add and remove calls edit a
 * working copy that is made on the first change, and the dirty check compares that copy with the
 * original. SaveList writes the copy back as WIQL, creating the query if none was found, and makes
 * the copy the new original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using BelroDor.Integration.AzureDevOps.RestApi;
using BelroDor.Integration.RemoteScopes;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.RemoteScopes
{
    public class AdoManagedQueryRemoteScope : ManagedListRemoteScopeBase
    {
        private string _queryName;
        private string _querySubFolder;
        private AdoQueryManager _adoQueryManager;
        private const int ReservedWiqlLength = 100;
        private string _sharedRootFolder;
        private QueryHierarchyItem _query;
        /// <summary>
        /// Null until the first add or remove after InitializeList; a null value means no edit was
        /// made.
        /// </summary>
        private ISet<TestCaseIdentifier> _actualTestCaseIds;
        /// <summary>
        /// IDs as last loaded or saved; this is the baseline for the dirty check.
        /// </summary>
        private ISet<TestCaseIdentifier> _originalTestCaseIds;

        public AdoManagedQueryRemoteScope(string _queryName, string _querySubFolder, AdoQueryManager _adoQueryManager, IBelroDorTracer tracer, IBelroDorSettings settings, IManagedWorkItemSynchronizerManager synchronizerManager) : base(tracer, settings, synchronizerManager)
        {
            this._queryName = _queryName;
            this._querySubFolder = _querySubFolder;
            this._adoQueryManager = _adoQueryManager;
        }

        /// <summary>
        /// _sharedRootFolder is only set in InitializeList, so before that call the path starts
        /// with a slash, e.g. "/S/Q". Afterwards, root "R", subfolder "S" and name "Q" give
        /// "R/S/Q".
        /// </summary>
        public string QueryPath => _sharedRootFolder + "/" + _querySubFolder + "/" + _queryName;

        public override string Description => "Managed Query scope '" + QueryPath + "'";

        public bool IsNew => IsListNew;

        protected override bool IsListDirty => GetIsDirty();

        /// <summary>
        /// Stays true while GetQuerySafe returned no query and SaveList has not yet created one.
        /// </summary>
        protected override bool IsListNew => _query == null;
        
        private ISet<TestCaseIdentifier> LoadIdsFromQuery()
        {
            if (_query != null)
            {
                // we currently only support 'IN' conditions
                var match = Regex.Match(_query.Wiql, @"\[System.Id\] IN \((?<id>\d+)(,\s*(?<id>\d+))*\)", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    // All captures of the repeated id group are taken, so "[System.Id] IN (12,
                    // 34)" yields 12 and 34. ID 0 is dropped because GetQueryWiql writes IN (0)
                    // for an empty set. WIQL without a matching IN clause gives an empty set.
                    return new HashSet<TestCaseIdentifier>(match.Groups["id"].Captures.OfType<Capture>().Select(c => int.Parse(c.Value)).Where(id => id != 0).Select(TestCaseIdentifier.CreateExistingFromNumericId));
                }
            }

            return new HashSet<TestCaseIdentifier>();
        }

        private bool GetIsDirty()
        {
            // Nothing is dirty while no edit was made. Otherwise, with original {1,2} and actual
            // {1,3}, the counts match but the intersection {1} has one element, not two, so the
            // list is dirty.
            return _actualTestCaseIds != null && (_originalTestCaseIds.Count != _actualTestCaseIds.Count || _originalTestCaseIds.Intersect(_actualTestCaseIds).Count() != _actualTestCaseIds.Count);
        }

        protected override IEnumerable<TestCaseIdentifier> InitializeList()
        {
            // The root folder and the query are fetched only once. Later calls reuse them but
            // reload the IDs from the cached query's WIQL, which SaveList keeps current.
            if (_sharedRootFolder == null)
                _sharedRootFolder = _adoQueryManager.GetSharedRootFolder().Path;

            if(_query == null)
                _query = _adoQueryManager.GetQuerySafe(QueryPath);

            _originalTestCaseIds = LoadIdsFromQuery();
            // Dropping the working copy marks the list clean until the next edit.
            _actualTestCaseIds = null;
            return _originalTestCaseIds;
        }

        private string GetQueryWiql()
        {
            // Each identifier is written by its ToString. An empty set becomes IN (0), so the list
            // is never empty.
            var ids = _actualTestCaseIds.Count == 0 ? "0" : string.Join(", ", _actualTestCaseIds);

            var wiql = ($"SELECT [System.Id], [System.Title] FROM WorkItems WHERE [System.Id] IN ({ids})");

            // The whole statement is checked against 31900 characters, and longer text fails with
            // ManagedQueryTooLong before anything is sent.
            if(wiql.Length >= 31900)
                throw new BelroDorException(ErrorCode.ManagedQueryTooLong, "The Managed Query Remote scope currently does not support this number of Test Cases. Please contact support@vendor.example.");

            return wiql;
        }

        protected override void AddTestCaseIds(IEnumerable<TestCaseIdentifier> testCaseIdentifiers)
        {
            // The copy is made on the first edit, so the original set stays intact as the baseline
            // for GetIsDirty.
            if(_actualTestCaseIds == null)
                _actualTestCaseIds = new HashSet<TestCaseIdentifier>(_originalTestCaseIds);

            _actualTestCaseIds.AddRange(testCaseIdentifiers);
        }

        protected override void RemoveTestCaseFromList(TestCaseIdentifier testCaseIdentifier)
        {
            if (_actualTestCaseIds == null)
                _actualTestCaseIds = new HashSet<TestCaseIdentifier>(_originalTestCaseIds);

            _actualTestCaseIds.Remove(testCaseIdentifier);
        }

        protected override void SaveList()
        {
            // This reads _actualTestCaseIds, which only AddTestCaseIds or RemoveTestCaseFromList
            // set, so it needs an edit since InitializeList.
            var wiql = GetQueryWiql();

            if (_query == null)
            {
                var queryHierarchyItem = new QueryHierarchyItem()
                {
                    Name = _queryName,
                    Wiql = wiql
                };
                // The created item is kept, so the next save takes the update branch.
                _query = _adoQueryManager.CreateQuery(queryHierarchyItem, QueryPath);
            }
            else
            {
                _query.Wiql = wiql;
                _adoQueryManager.UpdateQuery(_query, QueryPath);
            }

            // Copying the working set into the original makes GetIsDirty report false until the
            // next edit. The working set itself is kept.
            _originalTestCaseIds = new HashSet<TestCaseIdentifier>(_actualTestCaseIds);
        }
    }
}
