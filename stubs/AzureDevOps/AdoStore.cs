// The state of the stand-in Azure DevOps server (not a client type): projects with their test plans
// and suites, work items with their revisions, and the relation types, kept in one JSON file that
// the environment variable BELRODOR_ADO_STORE names (default: ado-store.json in the current folder).
// Each client call reads the file, and each change writes it back under an exclusive lock, so
// separate runs and processes see one another's changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.VisualStudio.Services.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace BelroDor.Stubs.AzureDevOps
{
    internal class StoreData
    {
        public Dictionary<string, StoreProject> Projects { get; set; } = new Dictionary<string, StoreProject>(StringComparer.OrdinalIgnoreCase);
        public List<StoreWorkItem> WorkItems { get; set; } = new List<StoreWorkItem>();
        /// <summary>When missing, the relation types of a default process.</summary>
        public List<StoreRelationType> RelationTypes { get; set; }

        /// <summary>A project the store does not hold yet starts empty, and is kept by the first change.</summary>
        public StoreProject GetProject(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new VssServiceException("A project name is required.");
            return Projects.TryGetValue(name, out var project) ? project : Projects[name] = new StoreProject();
        }

        public StoreWorkItem FindWorkItem(int id) => WorkItems.FirstOrDefault(w => w.Id == id);

        /// <summary>Work items, plans and suites share one id range, as on the server.</summary>
        public int NextId()
        {
            var plans = Projects.Values.SelectMany(p => p.TestPlans);
            var suites = Projects.Values.SelectMany(p => p.TestSuites);
            return WorkItems.Select(w => w.Id).Concat(plans.Select(p => p.Id)).Concat(suites.Select(s => s.Id)).DefaultIfEmpty(0).Max() + 1;
        }

        public List<StoreRelationType> GetRelationTypes() => RelationTypes ?? new List<StoreRelationType>
        {
            new StoreRelationType { Name = "Related", ReferenceName = "System.LinkTypes.Related" },
            new StoreRelationType { Name = "Parent", ReferenceName = "System.LinkTypes.Hierarchy-Reverse" },
            new StoreRelationType { Name = "Child", ReferenceName = "System.LinkTypes.Hierarchy-Forward" },
            new StoreRelationType { Name = "Tested By", ReferenceName = "Microsoft.VSTS.Common.TestedBy-Forward" },
            new StoreRelationType { Name = "Tests", ReferenceName = "Microsoft.VSTS.Common.TestedBy-Reverse" },
        };
    }

    internal class StoreProject
    {
        public List<StorePlan> TestPlans { get; set; } = new List<StorePlan>();
        public List<StoreSuite> TestSuites { get; set; } = new List<StoreSuite>();
    }

    internal class StorePlan
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int RootSuiteId { get; set; }
    }

    internal class StoreSuite
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int PlanId { get; set; }
        public int? ParentId { get; set; }
        public string SuiteType { get; set; } = "StaticTestSuite";
        public List<int> TestCaseIds { get; set; } = new List<int>();
    }

    internal class StoreWorkItem
    {
        public int Id { get; set; }
        /// <summary>Revision n is at index n - 1; the last one is the current state.</summary>
        public List<StoreRevision> Revisions { get; set; } = new List<StoreRevision>();

        [JsonIgnore]
        public StoreRevision Current => Revisions.Last();
    }

    internal class StoreRevision
    {
        public JObject Fields { get; set; } = new JObject();
        public List<StoreRelation> Relations { get; set; } = new List<StoreRelation>();
    }

    internal class StoreRelation
    {
        public string Rel { get; set; }
        public string Url { get; set; }
    }

    internal class StoreRelationType
    {
        public string Name { get; set; }
        public string ReferenceName { get; set; }
    }

    internal static class AdoStore
    {
        public const string PathVariable = "BELRODOR_ADO_STORE";

        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            DateParseHandling = DateParseHandling.None,
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented,
        };

        public static string FilePath => Path.GetFullPath(Environment.GetEnvironmentVariable(PathVariable) is string path && path.Length > 0 ? path : "ado-store.json");

        public static T Read<T>(Func<StoreData, T> query) => Use(false, query);

        /// <summary>Runs the change and saves the store, unless the change throws.</summary>
        public static T Change<T>(Func<StoreData, T> change) => Use(true, change);

        private static T Use<T>(bool write, Func<StoreData, T> action)
        {
            var path = FilePath;
            if (!write && !File.Exists(path))
                return action(new StoreData());

            for (var attempt = 0; ; attempt++)
            {
                FileStream stream;
                try
                {
                    stream = new FileStream(path, write ? FileMode.OpenOrCreate : FileMode.Open, write ? FileAccess.ReadWrite : FileAccess.Read, FileShare.None);
                }
                catch (IOException) when (attempt < 100 && File.Exists(path))
                {
                    // Another process holds the store; wait for it.
                    Thread.Sleep(50);
                    continue;
                }

                using (stream)
                {
                    var json = new StreamReader(stream).ReadToEnd();
                    StoreData store;
                    try
                    {
                        store = (json.Trim().Length == 0 ? null : JsonConvert.DeserializeObject<StoreData>(json, SerializerSettings)) ?? new StoreData();
                    }
                    catch (JsonException e)
                    {
                        throw new VssServiceException($"The store file '{path}' of the stand-in server cannot be read: {e.Message}", e);
                    }
                    var result = action(store);
                    if (write)
                    {
                        stream.SetLength(0);
                        var writer = new StreamWriter(stream);
                        writer.Write(JsonConvert.SerializeObject(store, SerializerSettings));
                        writer.Flush();
                    }
                    return result;
                }
            }
        }

        /// <summary>JSON value of a field: dates as round-trip text, everything else as it is.</summary>
        public static JToken ToToken(object value)
        {
            if (value == null)
                return JValue.CreateNull();
            if (value is DateTime date)
                return new JValue(date.ToUniversalTime().ToString("o"));
            return JToken.FromObject(value);
        }

        /// <summary>.NET value of a stored field; the dates the server sets are read back as DateTime.</summary>
        public static object FromToken(string fieldName, JToken token)
        {
            if (token is JValue value)
            {
                if (value.Type == JTokenType.Integer)
                    return value.Value<long>() is long number && number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : number;
                if (value.Type == JTokenType.String && (fieldName == "System.ChangedDate" || fieldName == "System.CreatedDate"))
                    return DateTime.Parse((string)value, null, System.Globalization.DateTimeStyles.RoundtripKind);
                return value.Value;
            }
            return token.ToString(Formatting.None);
        }
    }
}
