/*
 * Parses a test's standard output text into a list of per-step results.
 */
using BelroDor.PublishTestResults;
using System.Collections.Generic;

namespace BelroDor.SpecFlow;

public interface IStdOutStepResultParser
{
    List<TestRunTestStepResult> GetStepResults(string stdOut);
}
