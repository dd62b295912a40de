#nullable disable
using System;
using Gherkin;
using Gherkin.Ast;
using BelroDor.IO;
using BelroDor.PublishTestResults.Matchers;
using BelroDor.Tracing;

namespace BelroDor.PublishTestResults.Loaders;

/// <summary>
/// Only used when the result format is configured explicitly and the file has an .xml extension.
/// </summary>
public class CucumberJavaJUnitXmlResultLoader : JUnitXmlResultLoaderBase
{
    protected override string TestFrameworkIdentifier => "executor://cucumber/java";
        
    public override string ServiceDescription { get { return "CucumberJavaJUnitXml: Cucumber Java JUnit XML result"; } }

    public override bool CanProcess(TestResultLoaderProviderArgs args)
    {
        return
            args.TestResultConfiguration.IsResultFormat("CucumberJavaJUnitXml") &&
            ".xml".Equals(Path.GetExtension(args.TestResultFilePath), StringComparison.InvariantCultureIgnoreCase);
    }
}
