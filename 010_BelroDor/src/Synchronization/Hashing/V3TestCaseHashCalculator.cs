/*
 * Version 3 reuses the version-4 behaviour under the prefix "I" and changes only how tags are
 * normalized before hashing: they are sorted so their order does not affect the hash.
 */
using System.Linq;
using BelroDor.Analyzing;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Synchronization.Hashing
{
    public class V3TestCaseHashCalculator : V4TestCaseHashCalculator
    {
        private const int VERSION = 3;
        private const string HASH_PREFIX = "I";

        public override int HashVersion => VERSION;
        protected override string HashPrefix => HASH_PREFIX;

        public V3TestCaseHashCalculator(IBelroDorTracer tracer) 
            : base(tracer)
        {
        }

        protected override string[] GetNormalizedTags(ArtifactSyncData artifactSyncData)
        {
            var tags = artifactSyncData.Tags;
            // Null tags stay null, so a missing list stays distinct from an empty one.
            if (tags == null)
                return null;
            return tags.SafeOrderBy().ToArray();
        }
    }
}
