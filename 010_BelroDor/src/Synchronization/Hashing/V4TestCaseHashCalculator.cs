/*
 * Turns test case sync data into a version-4 hash string so that two copies of the same test case
 * can be compared. Normalize sorts and filters tags, links, attachments and parameter rows,
 * GetStringRepresentation serializes the result to indented JSON through a resolver that drops
 * empty arrays and properties that are not compared, and CalculateInternal hashes that text and
 * adds the "J" prefix. ParseHash accepts only values with that prefix and marks the fixed
 * removed-item value. The three Calculate entry points differ only in whether untracked links take
 * part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using BelroDor.Analyzing;
using BelroDor.Configuration;
using BelroDor.Integration;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Synchronization.Hashing
{
    public class V4TestCaseHashCalculator : ITestCaseHashCalculator
    {
        /// <summary>
        /// Writes a row as one JSON object keyed by parameter name, e.g. values user=alice and
        /// pwd=x become {"user":"alice","pwd":"x"}; key order follows the row's enumeration, which
        /// NormalizeParamValues orders by name. Reading is unsupported since only serialization is
        /// used here.
        /// </summary>
        private class TestCaseParametersConverter : JsonConverter<TestCaseDataRow>
        {
            public override void WriteJson(JsonWriter writer, TestCaseDataRow dataRow, JsonSerializer serializer)
            {
                if (dataRow is null)
                {
                    writer.WriteNull();
                    return;
                }

                writer.WriteStartObject();
                foreach (var dataRowValue in dataRow)
                {
                    writer.WritePropertyName(dataRowValue.ParameterName);
                    writer.WriteValue(dataRowValue.Value);
                }
                writer.WriteEndObject();
            }

            public override TestCaseDataRow ReadJson(JsonReader reader, Type objectType, TestCaseDataRow existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Flattens the text into one string with each parameter written as [[name]], e.g. literal
        /// "Log in as " plus parameter user gives "Log in as [[user]]", so renaming a parameter
        /// changes the hash.
        /// </summary>
        private class ParameterizedTextConverter : JsonConverter<ParameterizedText>
        {
            public override void WriteJson(JsonWriter writer, ParameterizedText value, JsonSerializer serializer)
            {
                if (value is null)
                {
                    writer.WriteNull();
                    return;
                }

                var hash = string.Join("", value.Parts.Select(p => p.IsParameter ? $"[[{p.ParameterName}]]" : p.LiteralText));
                writer.WriteValue(hash);
            }

            public override ParameterizedText ReadJson(JsonReader reader, Type objectType, ParameterizedText existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Writes the identifier as a bare string or number instead of an object, choosing by
        /// IsStringId.
        /// </summary>
        private class WorkItemIdentifierConverter : JsonConverter<WorkItemIdentifier>
        {
            public override void WriteJson(JsonWriter writer, WorkItemIdentifier value, JsonSerializer serializer)
            {
                if (value == null)
                {
                    writer.WriteNull();
                    return;
                }

                if (value.IsStringId)
                    writer.WriteValue(value.GetStringId());
                else
                    writer.WriteValue(value.GetNumericId());
            }

            public override WorkItemIdentifier ReadJson(JsonReader reader, Type objectType, WorkItemIdentifier existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Shapes the JSON used for hashing: drops empty arrays, plugs in the converters above and
        /// removes per-type properties that must not affect the hash.
        /// </summary>
        private class IgnorePropertiesResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                if (property.PropertyType?.IsArray == true)
                {
                    // Null and zero-length arrays are both skipped, so they hash the same; the
                    // value is re-read by reflection using the property name.
                    property.ShouldSerialize = instance => ((Array)instance?.GetType().GetProperty(property.PropertyName)?.GetValue(instance))?.Length > 0;
                }
                return property;
            }

            /// <summary>
            /// WorkItemIdentifier uses IsAssignableFrom, so derived identifier types get the same
            /// converter.
            /// </summary>
            protected override JsonConverter ResolveContractConverter(Type objectType)
            {
                if (objectType == typeof(ParameterizedText))
                    return new ParameterizedTextConverter();

                if (objectType == typeof(TestCaseDataRow))
                    return new TestCaseParametersConverter();

                if (typeof(WorkItemIdentifier).IsAssignableFrom(objectType))
                    return new WorkItemIdentifierConverter();

                return base.ResolveContractConverter(objectType);
            }

            /// <summary>
            /// A property is kept when it is writable or matches, ignoring case, a parameter of the
            /// public constructor with the most parameters; read-only properties with no such
            /// parameter are left out.
            /// </summary>
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var ctor = type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                    .OrderByDescending(c => c.GetParameters().Length)
                    .FirstOrDefault();

                var ctorParameters = ctor?.GetParameters() ?? Array.Empty<System.Reflection.ParameterInfo>();

                var properties = base.CreateProperties(type, memberSerialization)
                    .Where(p => p.Writable || ctorParameters.Any(ctorParam => ctorParam.Name.Equals(p.PropertyName, StringComparison.InvariantCultureIgnoreCase)));

                // For links only the target identifier and remaining fields count; the identifier
                // property is renamed to "WorkItemId" in the JSON, and First throws if it was
                // filtered out.
                if (type == typeof(LinkData))
                {
                    var list = properties.Where(p =>
                            p.PropertyName != nameof(LinkData.Type) &&
                            p.PropertyName != nameof(LinkData.TargetType) &&
                            p.PropertyName != nameof(LinkData.IsTrackedLink) &&
                            p.PropertyName != nameof(LinkData.Comment) &&
                            p.PropertyName != nameof(LinkData.SourceTag)
                        )
                        .ToList();
                    list.First(p => p.PropertyName == nameof(LinkData.WorkItemIdentifier)).PropertyName = "WorkItemId";
                    return list;
                }

                // Local path and target URL are excluded, so the same file at another location
                // hashes equally.
                if (type == typeof(AttachedFileData))
                {
                    return properties
                        .Where(p =>
                            p.PropertyName != nameof(AttachedFileData.FilePath) &&
                            p.PropertyName != nameof(AttachedFileData.TargetUrl)
                        )
                        .ToList();
                }

                // Step id, outcome flag and attached files are excluded from step data.
                if (type == typeof(TestCaseStepSyncData))
                {
                    return properties
                        .Where(p =>
                                p.PropertyName != nameof(TestCaseStepSyncData.StepId) &&
                                p.PropertyName != nameof(TestCaseStepSyncData.IsOutcomeStep) &&
                                p.PropertyName != nameof(TestCaseStepSyncData.AttachedFiles)
                            )
                        .ToList();
                }

                // Title prefix and parameter definitions are excluded at the top level.
                if (type == typeof(ArtifactSyncData))
                {
                    return properties
                        .Where(p =>
                                p.PropertyName != nameof(ArtifactSyncData.TitlePrefix) &&
                                p.PropertyName != nameof(ArtifactSyncData.ParameterDefinitions)
                            )
                        .ToList();
                }

                return properties.ToList();
            }
        }

        /// <summary>
        /// Orders identifiers with null first, numeric before string, numbers by value and strings
        /// ordinally via ToString, e.g. "abc", 12, 5 sort to 5, 12, "abc".
        /// </summary>
        private class LinkIdentifierComparer : IComparer<WorkItemIdentifier>
        {
            public static readonly LinkIdentifierComparer Instance = new LinkIdentifierComparer();

            public int Compare(WorkItemIdentifier x, WorkItemIdentifier y)
            {
                if (ReferenceEquals(x, y))
                    return 0;

                if (y is null) return 1;
                if (x is null) return -1;

                if (x.IsStringId && y.IsStringId)
                    return string.Compare(x.ToString(), y.ToString(), StringComparison.Ordinal);
                if (!x.IsStringId && !y.IsStringId)
                    return Comparer<int>.Default.Compare(x.GetNumericId(), y.GetNumericId());

                if (!x.IsStringId) return -1;
                return 1;
            }
        }

        /// <summary>
        /// HASH_PREFIX starts every hash this class produces and is what ParseHash checks for.
        /// </summary>
        private const int VERSION = 4;
        private const string HASH_PREFIX = "J";

        private readonly IBelroDorTracer _tracer;

        public virtual int HashVersion => VERSION;
        protected virtual string HashPrefix => HASH_PREFIX;

        /// <summary>
        /// Fixed marker value standing for a removed local item; it uses the same prefix so
        /// ParseHash accepts it.
        /// </summary>
        protected virtual string RemovedLocalItemHashValue => HashPrefix + "0000180E4CE2E5FB417798BB2C419051";

        public V4TestCaseHashCalculator(IBelroDorTracer tracer)
        {
            _tracer = tracer;
        }

        /// <summary>
        /// Same value each call, with the third argument set to true to mark the removed state.
        /// </summary>
        public TestCaseHash GetRemovedLocalItemHash()
        {
            return new(HashVersion, RemovedLocalItemHashValue, true);
        }

        /// <summary>
        /// Values with another prefix give null; a matching value is flagged as removed only when
        /// it equals the marker exactly.
        /// </summary>
        public TestCaseHash ParseHash(string hashValue)
        {
            if (hashValue.StartsWith(HashPrefix))
                return new TestCaseHash(HashVersion, hashValue, RemovedLocalItemHashValue.Equals(hashValue));

            return null;
        }

        public int CalculateFlagsHash(ArtifactSyncData artifactSyncData, BelroDorConfiguration configuration)
        {
            return SharedCalculationLogic.CalculateFlagsHash(artifactSyncData, configuration);
        }

        /// <summary>
        /// Local and plain remote hashing both keep only tracked links;
        /// CalculateForRemoteWithUntrackedLinks keeps all of them.
        /// </summary>
        public TestCaseHash CalculateForLocal(ArtifactSyncData artifactSyncData)
        {
            _tracer.LogDiag("Hash", "---LOCAL");
            return CalculateInternal(artifactSyncData, skipNonBelroDorLinks: true);
        }

        public TestCaseHash CalculateForRemote(ArtifactSyncData artifactSyncData)
        {
            _tracer.LogDiag("Hash", "---REMOTE");
            return CalculateInternal(artifactSyncData, skipNonBelroDorLinks: true);
        }

        public TestCaseHash CalculateForRemoteWithUntrackedLinks(ArtifactSyncData artifactSyncData)
        {
            _tracer.LogDiag("Hash", "---REMOTE with untracked links");
            return CalculateInternal(artifactSyncData, skipNonBelroDorLinks: false);
        }

        /// <summary>
        /// Invalid data gets an "INVALID:" prefix in its source text, so it hashes differently from
        /// the same content when valid; the full source is traced after the value for diagnosis.
        /// </summary>
        private TestCaseHash CalculateInternal(ArtifactSyncData artifactSyncData, bool skipNonBelroDorLinks)
        {
            var hashSource = GetStringRepresentation(artifactSyncData, skipNonBelroDorLinks);

            if (artifactSyncData.IsInvalid)
                hashSource = "INVALID:" + hashSource;

            var hashValue = GetHashValue(ComputeHash(hashSource));
            _tracer.LogDiag("Hash", "---" + hashValue);
            _tracer.LogDiag("Hash", hashSource);
            _tracer.LogDiag("Hash", "---");
            return new TestCaseHash(HashVersion, hashValue, false);
        }

        /// <summary>
        /// Hex output from StringHashProvider; virtual so a derived calculator can change the
        /// algorithm.
        /// </summary>
        protected virtual string ComputeHash(string sourceText)
        {
            return StringHashProvider.ComputeHash(sourceText, useHex: true);
        }

        private string GetHashValue(string hashValue)
        {
            return HashPrefix + hashValue;
        }

        /// <summary>
        /// Null and default values such as 0 or false are omitted, so they hash like absent
        /// properties; indentation is part of the hashed text, so changing Formatting changes every
        /// hash.
        /// </summary>
        private string GetStringRepresentation(ArtifactSyncData artifactSyncData, bool skipNonBelroDorLinks)
        {
            var normalized = Normalize(artifactSyncData, skipNonBelroDorLinks);
            var settings = new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore,
                ContractResolver = new IgnorePropertiesResolver()
            };
            return JsonConvert.SerializeObject(normalized, Formatting.Indented, settings);
        }

        /// <summary>
        /// All sorted and filtered arrays are set on the result of MemberwiseClone, not assigned
        /// back to the input.
        /// </summary>
        private ArtifactSyncData Normalize(ArtifactSyncData artifactSyncData, bool skipNonBelroDorLinks)
        {
            var result = artifactSyncData.MemberwiseClone();

            result.Tags = GetNormalizedTags(artifactSyncData);

            result.Links = GetNormalizedLinks(artifactSyncData, skipNonBelroDorLinks);

            // Missing attachments become an empty array, which the resolver then omits; ordering
            // by name, label and checksum makes attachment order irrelevant.
            result.AttachedFiles = (artifactSyncData.AttachedFiles ?? Array.Empty<AttachedFileData>())
            .SafeOrderBy(a => a.Name)
            .ThenBy(a => a.Label)
            .ThenBy(a => a.FileChecksum)
            .ToArray();

            result.ParamValues = NormalizeParamValues(artifactSyncData.ParamValues, artifactSyncData.SpecifiedParameterDefinitions);

            return result;
        }

        /// <summary>
        /// Lowercasing before ordering makes "Smoke" and "smoke" hash the same; null tags stay null
        /// and are omitted.
        /// </summary>
        protected virtual string[] GetNormalizedTags(ArtifactSyncData artifactSyncData)
        {
            var tags = artifactSyncData.Tags;
            if (tags == null)
                return null;

            return tags.Select(t => t.ToLowerInvariant())
                .SafeOrderBy()
                .ToArray();
        }

        /// <summary>
        /// When skipNonBelroDorLinks is true only tracked links remain; Type breaks ties in the
        /// order even though the resolver drops it from the JSON.
        /// </summary>
        private static LinkData[] GetNormalizedLinks(ArtifactSyncData artifactSyncData, bool skipNonBelroDorLinks)
        {
            var links = artifactSyncData.Links;
            if (links == null)
                return null;

            return links
                .Where(l => !skipNonBelroDorLinks || l.IsTrackedLink)
                .OrderBy(l => l.WorkItemIdentifier, LinkIdentifierComparer.Instance)
                .ThenBy(l => l.Type)
                .ToArray();
        }

        /// <summary>
        /// Existing rows keep their order, each row's values ordered by parameter name; with no
        /// rows, each definition becomes its own one-value row with a null value, e.g. definitions
        /// b, a give rows a then b; with neither, an empty array.
        /// </summary>
        private TestCaseDataRow[] NormalizeParamValues(TestCaseDataRow[] paramValues, TestCaseParameterDefinition[] specifiedParameterDefinitions)
        {
            if (paramValues.Any())
            {
                return paramValues
                    .Select(pv => new TestCaseDataRow(pv.SafeOrderBy(p => p.ParameterName)))
                    .ToArray();
            }

            if (specifiedParameterDefinitions != null && specifiedParameterDefinitions.Any())
            {
                return specifiedParameterDefinitions
                    .SafeOrderBy(p => p.ParameterName)
                    .Select(pd => new TestCaseDataRow([new TestCaseDataRowValue(pd.ParameterName, null)]))
                    .ToArray();
            }

            return Array.Empty<TestCaseDataRow>();
        }
    }
}
