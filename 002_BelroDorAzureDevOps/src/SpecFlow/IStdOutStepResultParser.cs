/*
 * Turns a standard-output string into a list of test step results.
 */
using System.Collections.Generic;
using BelroDor.AzureDevOps.PublishTestResults;

namespace BelroDor.AzureDevOps.SpecFlow;

public interface IStdOutStepResultParser
{
    List<TestRunTestStepResult> GetStepResults(string stdOut);
}
