// Stand-in for Microsoft.TeamFoundation.WorkItemTracking.WebApi.WorkItemTrackingHttpClient of the Azure
// DevOps client libraries (not served): gets, creates and updates work items from JSON patch
// documents, keeps their revisions, lists relation types and runs WIQL queries, on the stand-in
// server's store (AdoStore.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BelroDor.Stubs.AzureDevOps;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi
{
    /// <summary>
    /// Each method here completes synchronously against the store and returns an already finished
    /// task, unlike the real client, which awaits an HTTP request.
    /// </summary>
    public class WorkItemTrackingHttpClient : VssHttpClientBase
    {
        private static readonly Regex IdAtEndOfUrlRe = new Regex(@"(\d+)/?$");
        private static readonly Regex WiqlConditionRe = new Regex(@"^\s*\[?(?<field>[\w.]+)\]?\s*(?<op>=|<>)\s*(?:'(?<text>(?:[^']|'')*)'|(?<macro>@\w+)|(?<number>-?\d+))\s*$");

        public WorkItemTrackingHttpClient(Uri baseUrl, VssCredentials credentials) : base(baseUrl, credentials)
        {
        }

        public async Task<WorkItem> GetWorkItemAsync(int id, WorkItemExpand? expand = null)
        {
            return AdoStore.Read(store => ToWorkItem(GetStored(store, id), null, expand));
        }

        /// <summary>Revisions from skip + 1 on, at most top of them, oldest first.</summary>
        public async Task<List<WorkItem>> GetRevisionsAsync(int id, int? top = null, int? skip = null, WorkItemExpand? expand = null)
        {
            return AdoStore.Read(store =>
            {
                var stored = GetStored(store, id);
                return Enumerable.Range(1, stored.Revisions.Count).Skip(skip ?? 0).Take(top ?? int.MaxValue)
                    .Select(rev => ToWorkItem(stored, rev, expand)).ToList();
            });
        }

        public async Task<List<WorkItemRelationType>> GetRelationTypesAsync()
        {
            return AdoStore.Read(store => store.GetRelationTypes()
                .Select(t => new WorkItemRelationType { Name = t.Name, ReferenceName = t.ReferenceName }).ToList());
        }

        public async Task<WorkItem> CreateWorkItemAsync(JsonPatchDocument patchDocument, string project, string type)
        {
            return AdoStore.Change(store =>
            {
                store.GetProject(project);
                var stored = new StoreWorkItem { Id = store.NextId() };
                var now = DateTime.UtcNow;
                var revision = new StoreRevision();
                // Only these system fields and the ones Save adds are set in this stub; the real
                // server also fills others on creation, such as System.State, System.CreatedBy and
                // System.ChangedBy.
                revision.Fields["System.Id"] = stored.Id;
                revision.Fields["System.WorkItemType"] = type;
                revision.Fields["System.TeamProject"] = project;
                revision.Fields["System.AreaPath"] = project;
                revision.Fields["System.IterationPath"] = project;
                revision.Fields["System.CreatedDate"] = AdoStore.ToToken(now);
                Apply(store, stored, revision, patchDocument);
                // The patch may not change what the server sets.
                revision.Fields["System.Id"] = stored.Id;
                revision.Fields["System.WorkItemType"] = type;
                revision.Fields["System.TeamProject"] = project;
                return Save(stored, revision, now, store);
            });
        }

        public async Task<WorkItem> UpdateWorkItemAsync(JsonPatchDocument patchDocument, int id)
        {
            return AdoStore.Change(store =>
            {
                var stored = GetStored(store, id);
                var current = stored.Current;
                var revision = new StoreRevision { Fields = (JObject)current.Fields.DeepClone(), Relations = current.Relations.ToList() };
                // The history comment belongs to the revision that made it.
                revision.Fields.Remove("System.History");
                Apply(store, stored, revision, patchDocument);
                revision.Fields["System.Id"] = stored.Id;
                return Save(stored, revision, DateTime.UtcNow, store);
            });
        }

        /// <summary>
        /// Runs a flat WIQL query: the conditions of its WHERE clause, joined by AND, compare a field
        /// with a text, a number or @project (= or &lt;&gt;, ignoring case). Test plans and suites take
        /// part as work items of type "Test Plan" and "Test Suite".
        /// </summary>
        public async Task<WorkItemQueryResult> QueryByWiqlAsync(Wiql wiql, string project = null)
        {
            // Only SELECT … FROM WorkItems with an optional WHERE of AND-joined = or <> conditions
            // is matched; ORDER BY, OR, parentheses, other operators and FROM WorkItemLinks, which
            // real WIQL accepts, are refused here, and the results always come back sorted by id.
            var match = Regex.Match(wiql.Query, @"^\s*SELECT\s.+?\sFROM\s+WorkItems(?:\s+WHERE\s+(?<where>.*?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success)
                throw new VssServiceException($"The WIQL query is not supported: {wiql.Query}");
            var conditions = new List<Func<JObject, bool>>();
            foreach (var conditionText in Regex.Split(match.Groups["where"].Value, @"\s+AND\s+(?=(?:[^']*'[^']*')*[^']*$)", RegexOptions.IgnoreCase).Where(c => c.Trim().Length > 0))
            {
                var condition = WiqlConditionRe.Match(conditionText);
                if (!condition.Success)
                    throw new VssServiceException($"The WIQL condition is not supported: {conditionText}");
                var field = condition.Groups["field"].Value;
                var expected = condition.Groups["text"].Success ? condition.Groups["text"].Value.Replace("''", "'")
                    : condition.Groups["number"].Success ? condition.Groups["number"].Value
                    : condition.Groups["macro"].Value.Equals("@project", StringComparison.OrdinalIgnoreCase) && project != null ? project
                    : throw new VssServiceException($"The macro {condition.Groups["macro"].Value} cannot be used here.");
                var equal = condition.Groups["op"].Value == "=";
                conditions.Add(fields =>
                {
                    var value = fields.Properties().FirstOrDefault(p => p.Name.Equals(field, StringComparison.OrdinalIgnoreCase))?.Value;
                    var isEqual = value != null && value.Type != JTokenType.Null && string.Equals(value.ToString(), expected, StringComparison.OrdinalIgnoreCase);
                    return isEqual == equal;
                });
            }

            return AdoStore.Read(store =>
            {
                var plansAndSuites = store.Projects.SelectMany(p =>
                    p.Value.TestPlans.Select(plan => (plan.Id, Fields: AsWorkItemFields(plan.Id, "Test Plan", plan.Name, p.Key)))
                        .Concat(p.Value.TestSuites.Select(suite => (suite.Id, Fields: AsWorkItemFields(suite.Id, "Test Suite", suite.Name, p.Key)))));
                return new WorkItemQueryResult
                {
                    WorkItems = store.WorkItems.Select(w => (w.Id, w.Current.Fields)).Concat(plansAndSuites)
                        .Where(item => conditions.All(c => c(item.Fields))).Select(item => item.Id).OrderBy(id => id)
                        .Select(id => new WorkItemReference { Id = id, Url = GetWorkItemUrl(id) }).ToList()
                };
            });
        }

        private static JObject AsWorkItemFields(int id, string type, string title, string project) => new JObject
        {
            ["System.Id"] = id, ["System.WorkItemType"] = type, ["System.Title"] = title, ["System.TeamProject"] = project
        };

        private static StoreWorkItem GetStored(StoreData store, int id)
        {
            return store.FindWorkItem(id) ?? throw new VssServiceException($"The work item {id} does not exist, or you do not have permission to read it.");
        }

        private WorkItem Save(StoreWorkItem stored, StoreRevision revision, DateTime now, StoreData store)
        {
            if (string.IsNullOrWhiteSpace((string)revision.Fields["System.Title"]))
                throw new VssServiceException("The field 'System.Title' cannot be empty.");
            revision.Fields["System.Rev"] = stored.Revisions.Count + 1;
            revision.Fields["System.ChangedDate"] = AdoStore.ToToken(now);
            stored.Revisions.Add(revision);
            if (!store.WorkItems.Contains(stored))
                store.WorkItems.Add(stored);
            return ToWorkItem(stored, null, WorkItemExpand.All);
        }

        private void Apply(StoreData store, StoreWorkItem stored, StoreRevision revision, JsonPatchDocument patchDocument)
        {
            foreach (var operation in patchDocument)
            {
                var path = operation.Path ?? "";
                var value = AdoStore.ToToken(operation.Value);
                if (operation.Operation == Operation.Test)
                {
                    var actual = path == "/rev" ? new JValue(stored.Revisions.Count)
                        : path == "/id" ? new JValue(stored.Id)
                        : path.StartsWith("/fields/") ? revision.Fields[path.Substring("/fields/".Length)] ?? JValue.CreateNull()
                        : throw new VssServiceException($"The path '{path}' cannot be tested.");
                    if (!JToken.DeepEquals(actual, value))
                        throw new TestPatchOperationFailedException($"Test operation failed for the path '{path}' of work item {stored.Id}: the value is {actual.ToString(Newtonsoft.Json.Formatting.None)}, not {value.ToString(Newtonsoft.Json.Formatting.None)}.");
                }
                else if (path.StartsWith("/fields/"))
                {
                    var field = path.Substring("/fields/".Length);
                    if (operation.Operation == Operation.Remove)
                        revision.Fields.Remove(field);
                    else
                        revision.Fields[field] = value;
                }
                else if (path.StartsWith("/relations/"))
                {
                    ApplyRelation(store, revision, operation.Operation, path.Substring("/relations/".Length), value);
                }
                else
                {
                    throw new VssServiceException($"The path '{path}' is not supported.");
                }
            }
        }

        /// <summary>
        /// Adds a relation ("-" appends), or removes the one at an index.
        /// </summary>
        private void ApplyRelation(StoreData store, StoreRevision revision, Operation operation, string index, JToken value)
        {
            // Only rel and url are kept; the attributes of a relation, such as its comment, which
            // the real service stores and returns, are dropped in this stub.
            var relation = value is JObject ? new StoreRelation { Rel = (string)value["rel"], Url = (string)value["url"] } : null;
            if (operation == Operation.Remove)
            {
                var position = int.TryParse(index, out var number) ? number : -1;
                if (position < 0 || position >= revision.Relations.Count)
                    throw new VssServiceException($"The relation '{index}' to remove does not exist.");
                revision.Relations.RemoveAt(position);
                return;
            }

            if (relation == null || index != "-")
                throw new VssServiceException($"The relation operation {operation} on '/relations/{index}' is not supported.");
            if (store.GetRelationTypes().All(t => t.ReferenceName != relation.Rel))
                throw new VssServiceException($"The relation type '{relation.Rel}' does not exist.");
            var target = IdAtEndOfUrlRe.Match(relation.Url ?? "");
            if (!target.Success || store.FindWorkItem(int.Parse(target.Groups[1].Value)) == null)
                throw new VssServiceException($"The work item of the relation '{relation.Url}' does not exist.");
            if (revision.Relations.Any(r => r.Rel == relation.Rel && string.Equals(r.Url, relation.Url, StringComparison.OrdinalIgnoreCase)))
                throw new VssServiceException($"The relation '{relation.Rel}' to '{relation.Url}' already exists.");
            revision.Relations.Add(relation);
        }

        /// <summary>The current state when rev is null, else that revision.</summary>
        private WorkItem ToWorkItem(StoreWorkItem stored, int? rev, WorkItemExpand? expand)
        {
            var revision = stored.Revisions[(rev ?? stored.Revisions.Count) - 1];
            var withRelations = expand == WorkItemExpand.Relations || expand == WorkItemExpand.All;
            return new WorkItem
            {
                Id = stored.Id,
                Rev = rev ?? stored.Revisions.Count,
                Fields = revision.Fields.Properties().ToDictionary(p => p.Name, p => AdoStore.FromToken(p.Name, p.Value)),
                Relations = withRelations && revision.Relations.Any() ? revision.Relations.Select(r => new WorkItemRelation { Rel = r.Rel, Url = r.Url }).ToList() : null,
                Url = GetWorkItemUrl(stored.Id),
            };
        }
    }
}
