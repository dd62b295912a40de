/*
 * Computes version-2 content hashes of test cases so that a local and a remote copy can be
 * compared. CalculateForLocal and CalculateForRemote normalize a TestCaseSourceData: tags, links,
 * attached files and parameter names are sorted, and for remote only tracked links are kept. The
 * result is serialized to indented JSON through IgnorePropertiesResolver and its converters,
 * hashed by StringHashProvider and prefixed with "H". ParseHash turns a stored string back into a
 * TestCaseHash and flags the fixed removed-item value. The converters only write JSON, and reading
 * through them throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.TfsIntegration.Diff
{
    /// <summary>
    /// Because nulls and default values are omitted from the JSON, adding a property that stays
    /// null or default leaves existing hashes unchanged.
    /// </summary>
    public class V2TestCaseHashCalculator : ITestCaseHashCalculator
    {
        /// <summary>
        /// Stamped into every TestCaseHash this class creates or parses, and exposed as
        /// HashVersion.
        /// </summary>
        private const int VERSION = 2;
        /// <summary>
        /// ParseHash accepts only strings with this prefix, so a value without it gives null rather
        /// than a version-2 hash.
        /// </summary>
        private const string HASH_PREFIX = "H";

        /// <summary>
        /// Writes a parameter set as one JSON object with one property per parameter, for example
        /// {"user": "bob"}. Parameter order is the enumeration order, which NormalizeParamValues
        /// sorts by name.
        /// </summary>
        private class TestCaseParametersConverter : JsonConverter<TestCaseParameters>
        {
            public override void WriteJson(JsonWriter writer, TestCaseParameters parameters, JsonSerializer serializer)
            {
                if (parameters == null)
                {
                    writer.WriteNull();
                    return;
                }

                writer.WriteStartObject();
                foreach (var parameter in parameters)
                {
                    writer.WritePropertyName(parameter.ParameterName);
                    writer.WriteValue(parameter.Value);
                }
                writer.WriteEndObject();
            }

            public override TestCaseParameters ReadJson(JsonReader reader, Type objectType, TestCaseParameters existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                // Only serialization is used for hashing, so any attempt to deserialize through
                // this converter fails.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Renders parameterized text as one flat string. Each parameter part becomes [[name]], so
        /// literal "Login as " followed by parameter "user" gives "Login as [[user]]".
        /// </summary>
        private class ParameterizedTextConverter : JsonConverter<ParameterizedText>
        {
            public override void WriteJson(JsonWriter writer, ParameterizedText value, JsonSerializer serializer)
            {
                if (value == null)
                {
                    writer.WriteNull();
                    return;
                }

                var strValue = string.Join("", value.Parts.Select(p => p.IsParameter ? "[[" + p.ParameterName + "]]" : p.LiteralText));
                writer.WriteValue(strValue);
            }

            public override ParameterizedText ReadJson(JsonReader reader, Type objectType, ParameterizedText existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// Writes an identifier as a JSON string when it holds a string id, otherwise as a number.
        /// </summary>
        private class WorkItemIdentifierConverter : JsonConverter<Synchronization.WorkItemIdentifier>
        {
            public override void WriteJson(JsonWriter writer, Synchronization.WorkItemIdentifier value, JsonSerializer serializer)
            {
                if (value == null)
                {
                    writer.WriteNull();
                    return;
                }

                if (value.IsStringId)
                {
                    writer.WriteValue(value.GetStringId());
                    return;
                }

                writer.WriteValue(value.GetNumericId());
            }

            public override Synchronization.WorkItemIdentifier ReadJson(JsonReader reader, Type objectType, Synchronization.WorkItemIdentifier existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Controls which properties reach the JSON that is hashed and how some types are written,
        /// so that values which may differ between local and remote data do not change the hash.
        /// </summary>
        private class IgnorePropertiesResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);

                // empty arrays are ignored (eg. Links=[] is ignored, Tags=['xxx'] is serialized)
                if (property.PropertyType?.IsArray ?? false)
                {
                    // The check runs per instance and looks the property up again by reflection on
                    // that instance's runtime type, so a null or zero-length array is skipped.
                    property.ShouldSerialize = instance =>
                        (instance?.GetType().GetProperty(property.PropertyName)?.GetValue(instance) as Array)?.Length > 0;
                }
                return property;
            }

            protected override JsonConverter ResolveContractConverter(Type objectType)
            {
                // Types are matched exactly except WorkItemIdentifier, where any derived type also
                // gets the identifier converter.
                if (objectType == typeof(ParameterizedText))
                    return new ParameterizedTextConverter();
                if (objectType == typeof(TestCaseParameters))
                    return new TestCaseParametersConverter();
                if (typeof(Synchronization.WorkItemIdentifier).IsAssignableFrom(objectType))
                    return new WorkItemIdentifierConverter();

                return base.ResolveContractConverter(objectType);
            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                // Read-only properties are dropped for every type before the per-type filters
                // below.
                var properties = base.CreateProperties(type, memberSerialization).Where(p => p.Writable);
                
                // hand made normalization
                if (type == typeof(LinkData))
                {
                    // LinkData is hashed without these properties. On remote they would differ
                    // anyway, since IsTrackedLink is used only to filter links.
                    var result = properties.Where(
                        p => p.PropertyName != "Type" &&
                             p.PropertyName != "WorkItemId" &&
                             p.PropertyName != "LinkTemplate" &&
                             p.PropertyName != "IsTrackedLink" &&
                             p.PropertyName != "Comment" &&
                             p.PropertyName != "SourceTag")
                            .ToList();
                    // The identifier is written under the name WorkItemId so the JSON keeps that
                    // key. First throws if LinkData has no writable WorkItemIdentifier.
                    result.First(p => p.PropertyName == "WorkItemIdentifier").PropertyName = "WorkItemId"; // backward compatibility
                    return result;
                }
                // Local file path and target URL are excluded, so an attachment is identified by
                // its other properties, such as name, label and checksum.
                if (type == typeof(AttachedFileData))
                {
                    return properties.Where(
                        p => p.PropertyName != "FilePath" &&
                             p.PropertyName != "TargetUrl")
                        .ToList();
                }
                // Step ids and the then/expected-result flags are left out of the step data.
                if (type == typeof(TestStepSourceData))
                {
                    return properties.Where(
                        p => p.PropertyName != "StepId" &&
                             p.PropertyName != "IsThenStep" &&
                             p.PropertyName != "IsExpectedResult")
                        .ToList();
                }
                // A title prefix change alone does not change the hash.
                if (type == typeof(TestCaseSourceData))
                {
                    return properties.Where(
                            p => p.PropertyName != "TitlePrefix")
                        .ToList();
                }
                
                return properties.ToList();
            }
        }

        public int HashVersion => VERSION;

        // we have to keep storing the old remove value for backward compatibility
        private const string RemovedLocalItemHashValue = "H0000180E4CE2E5FB417798BB2C419051";

        /// <summary>
        /// Receives diagnostic output. CalculateInternal writes the hash and the full JSON text for
        /// each calculation.
        /// </summary>
        private readonly IBelroDorTracer _tracer;

        public V2TestCaseHashCalculator(IBelroDorTracer tracer)
        {
            _tracer = tracer;
        }

        /// <summary>
        /// Marks a local item as removed using a fixed value rather than a calculated one, so
        /// ParseHash can recognize it later by exact string match.
        /// </summary>
        public TestCaseHash GetRemovedLocalItemHash()
        {
            return new TestCaseHash(VERSION, RemovedLocalItemHashValue, true);
        }

        /// <summary>
        /// A null hashValue throws from StartsWith. Any string starting with "H" is accepted and is
        /// flagged as removed only when it equals the fixed removed value.
        /// </summary>
        public TestCaseHash ParseHash(string hashValue)
        {
            if (hashValue.StartsWith(HASH_PREFIX))
            {
                return new TestCaseHash(VERSION, hashValue, RemovedLocalItemHashValue.Equals(hashValue));
            }

            return null;
        }

        /// <summary>
        /// Local data keeps all links, tracked or not.
        /// </summary>
        public TestCaseHash CalculateForLocal(TestCaseSourceData testCaseSourceData)
        {
            _tracer.LogDiag("TestCaseSyncHashCalculator", "---LOCAL");
            return CalculateInternal(testCaseSourceData, false);
        }

        /// <summary>
        /// Remote data keeps only tracked links, so links without tracking do not make the two
        /// sides differ.
        /// </summary>
        public TestCaseHash CalculateForRemote(TestCaseSourceData testCaseSourceData)
        {
            _tracer.LogDiag("TestCaseSyncHashCalculator", "---REMOTE");
            return CalculateInternal(testCaseSourceData, true);
        }

        private TestCaseHash CalculateInternal(TestCaseSourceData testCaseSourceData, bool skipNonBelroDorLinks)
        {
            var stringRepresentation = GetStringRepresentation(testCaseSourceData, skipNonBelroDorLinks);
            // The marker keeps invalid data from hashing the same as valid data with identical
            // content.
            if (testCaseSourceData.IsInvalid)
                stringRepresentation = "INVALID:" + stringRepresentation;

            // The result is "H" followed by the provider's hash string, and calculated hashes are
            // never flagged as removed.
            var hashValue = GetV2HashValue(StringHashProvider.ComputeHash(stringRepresentation));
            _tracer.LogDiag("TestCaseSyncHashCalculator", "---" + hashValue);
            _tracer.LogDiag("TestCaseSyncHashCalculator", stringRepresentation);
            _tracer.LogDiag("TestCaseSyncHashCalculator", "---");

            return new TestCaseHash(
                VERSION,
                hashValue,
                false
            );
        }

        /// <summary>
        /// Prepends the same letter that ParseHash checks for, so calculated hashes can be parsed
        /// back.
        /// </summary>
        private string GetV2HashValue(string hashValue)
        {
            return "H" + hashValue;
        }

        private string GetStringRepresentation(TestCaseSourceData testCaseSourceData, bool skipNonBelroDorLinks)
        {
            var normalized = Normalize(testCaseSourceData, skipNonBelroDorLinks);
            // NullValueHandling and DefaultValueHandling drop nulls, zeros and false values, so an
            // unset property and one explicitly set to its default produce identical JSON.
            return JsonConvert.SerializeObject(normalized, Formatting.Indented,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore,
                    ContractResolver = new IgnorePropertiesResolver(),
                });
        }

        /// <summary>
        /// Works on a clone so the caller's data keeps its original order, and fills the clone's
        /// collections with sorted copies.
        /// </summary>
        private TestCaseSourceData Normalize(TestCaseSourceData testCaseSourceData, bool skipNonBelroDorLinks)
        {
            var newClone = testCaseSourceData.MemberwiseClone();
            // Ordinal order is not specified, so tags sort with the default string comparer, and a
            // null tag list stays null.
            newClone.Tags = testCaseSourceData.Tags?.OrderBy(t => t).ToArray();
            newClone.Links = GetNormalizedLinks(testCaseSourceData, skipNonBelroDorLinks);
            // Attachments are sorted by name, then label, then checksum, so listing the same files
            // in a different order gives the same hash.
            newClone.AttachedFiles = testCaseSourceData.AttachedFiles?.OrderBy(a => a.Name).ThenBy(a => a.Label).ThenBy(a => a.FileChecksum).ToArray();
            // Parameter rows keep their order, and only the parameters inside each row are sorted.
            newClone.ParamValues = NormalizeParamValues(testCaseSourceData.ParamValues);

            return newClone;
        }

        private static LinkData[] GetNormalizedLinks(TestCaseSourceData testCaseSourceData, bool skipNonBelroDorLinks)
        {
            // Links are sorted by identifier, then by type. OrderBy is stable, so links equal on
            // both keys keep their source order.
            var links = testCaseSourceData.Links;
            return links?
                .Where(l => !skipNonBelroDorLinks || l.IsTrackedLink) // skip non-trackedLinks on remote
                .OrderBy(l => l.WorkItemIdentifier, LinkIdentifierComparer.Instance)
                .ThenBy(l => l.Type)
                .ToArray();
        }

        private TestCaseParameters[] NormalizeParamValues(TestCaseParameters[] paramValues)
        {
            // A null or empty paramValues is returned as is, like the null-tolerant Tags and
            // AttachedFiles handling in Normalize.
            if (paramValues == null || !paramValues.Any())
                return paramValues;

            // Each row is rebuilt as a new TestCaseParameters sorted by ParameterName, so {b,a}
            // and {a,b} serialize identically.
            return paramValues.Select(pv => new TestCaseParameters(pv.OrderBy(p => p.ParameterName))).ToArray();
        }

        /// <summary>
        /// Orders identifiers with null first, then numeric ids in ascending order, then string ids
        /// in ordinal order of their ToString text.
        /// </summary>
        private class LinkIdentifierComparer : IComparer<Synchronization.WorkItemIdentifier>
        {
            public static readonly LinkIdentifierComparer Instance = new LinkIdentifierComparer();

            public int Compare(Synchronization.WorkItemIdentifier x, Synchronization.WorkItemIdentifier y)
            {
                // The same reference, including two nulls, compares equal.
                if (ReferenceEquals(x, y))
                    return 0;
                if (y is null)
                    return 1;
                if (x is null)
                    return -1;

                // With two string ids, "B" sorts before "a" because ordinal comparison goes by
                // character code.
                if (x.IsStringId && y.IsStringId)
                {
                    return string.Compare(x.ToString(), y.ToString(), StringComparison.Ordinal);
                }

                // With two numeric ids, 7 sorts before 12 because they are compared as numbers,
                // not as text.
                if (!x.IsStringId && !y.IsStringId)
                {
                    return Comparer<int>.Default.Compare(x.GetNumericId(), y.GetNumericId());
                }

                // With mixed kinds, a numeric id sorts before a string id. For example numeric 5
                // against string "X" gives -1, and the reverse gives 1.
                if (!x.IsStringId)
                    return -1;

                return 1;
            }
        }
    }
}
