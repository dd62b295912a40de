/*
 * Carries the cycle name, planned dates and the raw run and result setting dictionaries that
 * JiraZephyrScaleTestRunManager validates and maps.
 */
using System;
using BelroDor.PublishTestResults;

namespace BelroDor.Integration.Jira.ZephyrScale;

public class ZephyrScaleRunCreateSettings
{
    public string? RunName { get; set; }
    public DateTime? StartedDate { get; set; }
    public DateTime? CompletedDate { get; set; }
    public bool UseExpectedResultForThenSteps { get; set; }
    public TestResultSettingDictionary? TestRunSettings { get; set; }
    public TestResultSettingDictionary? TestResultSettings { get; set; }
}
