/*
 * Version 2 reuses the version-3 behaviour under the prefix "H", but hashes its source text
 * without normalizing line endings.
 */
using BelroDor.Tracing;

namespace BelroDor.Synchronization.Hashing
{
    public class V2TestCaseHashCalculator : V3TestCaseHashCalculator
    {
        private const int VERSION = 2;
        private const string HASH_PREFIX = "H";

        public override int HashVersion => VERSION;
        protected override string HashPrefix => HASH_PREFIX;

        public V2TestCaseHashCalculator(IBelroDorTracer tracer) 
            : base(tracer)
        {
        }

        /// <summary>
        /// Passing false hashes CR/LF exactly as it appears in the source text.
        /// </summary>
        protected override string ComputeHash(string sourceText)
        {
            return StringHashProvider.ComputeHash(sourceText, false);
        }
    }
}
