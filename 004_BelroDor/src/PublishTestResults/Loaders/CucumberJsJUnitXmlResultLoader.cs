#nullable disable
using System;
using BelroDor.IO;

namespace BelroDor.PublishTestResults.Loaders;

/// <summary>
/// Reads Cucumber.js JUnit XML, where the base class reads test cases as step results. Requires the
/// configured format and an .xml extension.
/// </summary>
public class CucumberJsJUnitXmlResultLoader : JUnitXmlTestCaseAsStepResultLoaderBase
{
    protected override string TestFrameworkIdentifier => "executor://cucumber/js/junit-xml";

    public override string ServiceDescription
    {
        get { return "CucumberJsJUnitXml: Cucumber.js JUnit XML result"; }
    }

    public override bool CanProcess(TestResultLoaderProviderArgs args)
    {
        return
            args.TestResultConfiguration.IsResultFormat("CucumberJsJUnitXml") &&
            ".xml".Equals(Path.GetExtension(args.TestResultFilePath), StringComparison.InvariantCultureIgnoreCase);
    }
}
