/*
 * Diagnostic category names for tracing, with one constant per area of the code. Each uses nameof,
 * so its value is exactly its identifier, and renaming a constant also changes the category string
 * it produces.
 */
namespace BelroDor.Tracing
{
    public static class DiagCategories
    {
        public const string AdoHttp = nameof(AdoHttp);
        public const string AdoSoap = nameof(AdoSoap);
        public const string Config = nameof(Config);
        public const string Feed = nameof(Feed);
        public const string FieldUpdates = nameof(FieldUpdates);
        public const string Hash = nameof(Hash);
        public const string Hierarchy = nameof(Hierarchy);
        public const string JiraHttp = nameof(JiraHttp);
        public const string JiraTcm = nameof(JiraTcm);
        public const string Link = nameof(Link);
        public const string Plugin = nameof(Plugin);
        public const string ReLink = nameof(ReLink);
        public const string Telemetry = nameof(Telemetry);
        public const string TestResult = nameof(TestResult);
        public const string TestSuite = nameof(TestSuite);
        public const string TestSuiteCache = nameof(TestSuiteCache);
        public const string Timing = nameof(Timing);
        /// <summary>
        /// Parallel sits after Timing, outside the alphabetical order of the rest; this order does
        /// not affect any value.
        /// </summary>
        public const string Parallel = nameof(Parallel);
    }
}
