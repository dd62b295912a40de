/*
 * String names of the test result file formats that callers can select.
 */
namespace BelroDor.Configuration
{
    public static class TestResultFileFormat
    {
        /// <summary>
        /// Unlike every other member, this value is display text rather than the member name, so it
        /// never equals Trx: "Trx (default)" compared with "Trx" is false.
        /// </summary>
        public const string TrxDefault = "Trx (default)";
        /// <summary>
        /// From here on, each value comes from nameof and equals its member name, so renaming a
        /// member changes the string that callers match against.
        /// </summary>
        public const string Trx = nameof(Trx);
        public const string HiptestJson = nameof(HiptestJson);
        public const string PythonBehaveXml = nameof(PythonBehaveXml);
        public const string PythonBehaveJson = nameof(PythonBehaveJson);
        public const string PyTestBddXml = nameof(PyTestBddXml);
        public const string CucumberJavaJUnitXml = nameof(CucumberJavaJUnitXml);
        public const string SpecFlowNUnitXml = nameof(SpecFlowNUnitXml);
        public const string SpecFlowNUnit2Xml = nameof(SpecFlowNUnit2Xml);
        public const string ReqnrollNUnitXml = nameof(ReqnrollNUnitXml);
        public const string CypressCucumberJson = nameof(CypressCucumberJson);
        public const string CucumberJson = nameof(CucumberJson);
        public const string CucumberJsJson = nameof(CucumberJsJson);
        public const string CucumberJsJUnitXml = nameof(CucumberJsJUnitXml);
        public const string JestCucumberXml = nameof(JestCucumberXml);
        public const string CucumberJavaSurefireXml = nameof(CucumberJavaSurefireXml);
        public const string CucumberMessagesNdjson = nameof(CucumberMessagesNdjson);
    }
}
