/*
 * Specializes the Cucumber Java JUnit XML loader for Maven Surefire reports. It claims
 * CucumberJavaSurefireXml files with an .xml extension and tags their runs with a separate
 * Surefire identifier. After the inherited load it checks the result names for signs of the short
 * naming strategy and emits a warning if it finds any. The loaded run is returned unchanged in
 * either case.
 */
#nullable disable
using System;
using System.Linq;
using BelroDor.IO;
using BelroDor.Tracing;

namespace BelroDor.PublishTestResults.Loaders;

public class CucumberJavaSurefireXmlResultLoader : CucumberJavaJUnitXmlResultLoader
{
    protected override string TestFrameworkIdentifier => "executor://cucumber/java/surefire/";
        
    public override string ServiceDescription { get { return "CucumberJavaSurefireXml: Cucumber Java Maven Surefire XML result"; } }

    public override bool CanProcess(TestResultLoaderProviderArgs args)
    {
        return
            args.TestResultConfiguration.IsResultFormat("CucumberJavaSurefireXml") &&
            ".xml".Equals(Path.GetExtension(args.TestResultFilePath), StringComparison.InvariantCultureIgnoreCase);
    }

    public override LocalTestRun LoadTestResult(TestResultLoaderProviderArgs args)
    {
        var localTestRun = base.LoadTestResult(args);
        // A result whose name contains 'Example #' but no ' - ' is taken as a short-named example
        // row. One such result is enough for the single warning, and loading still succeeds.
        if (localTestRun.TestResults.Any(tr => tr.GetTestName().Contains("Example #") && !tr.GetTestName().Contains(" - ")))
        {
            args.Tracer.TraceWarning(WarningCode.LoaderWrongMavenSurefireConfiguration,
                "The Maven Surefire report can only used for recognizing Scenario Outline results if the 'cucumber.junit-platform.naming-strategy' setting is set to 'long'. This can be done in the pom.xml file. See examples and details at https://github.com/cucumber/cucumber-jvm/tree/main/cucumber-junit-platform-engine#surefire-and-gradle-workarounds."
            );
        }
        return localTestRun;
    }
}
