/*
 * String constants naming test result file formats. Each equals its own member name through
 * nameof, except TrxDefault, which holds a display label that differs from Trx. Code that compares
 * format strings sees TrxDefault and Trx as two different values.
 */
namespace BelroDor.AzureDevOps.Configuration;

public static class TestResultFileFormat
{
    public const string TrxDefault = "Trx (default)";
    public const string Trx = nameof(Trx);
    public const string HiptestJson = nameof(HiptestJson);
    public const string PythonBehaveXml = nameof(PythonBehaveXml);
    public const string PyTestBddXml = nameof(PyTestBddXml);
    public const string CucumberJavaJUnitXml = nameof(CucumberJavaJUnitXml);
    public const string SpecFlowNUnitXml = nameof(SpecFlowNUnitXml);
    public const string SpecFlowNUnit2Xml = nameof(SpecFlowNUnit2Xml);
    public const string CypressCucumberJson = nameof(CypressCucumberJson);
    public const string CucumberJson = nameof(CucumberJson);
    public const string CucumberJsJson = nameof(CucumberJsJson);
    public const string CucumberJsJUnitXml = nameof(CucumberJsJUnitXml);
    public const string JestCucumberXml = nameof(JestCucumberXml);
}
