using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Analyzing;

/// <summary>
/// Collects all test step data that is gathered from the feature file to be synchronized.
/// </summary>
public class TestStepSourceData
{
    /// <summary>
    /// Indicates whether the test step is unusable.
    /// </summary>
    public bool IsInvalid { get; set; }

    /// <summary>
    /// The zero based order of the test steps.
    /// </summary>
    public int? StepId { get; set; }

    /// <summary>
    /// Indicates whether this step is a Then scenario step.
    /// </summary>
    public bool? IsThenStep { get; set; }

    /// <summary>
    /// Indicates whether this step is an expected result (instead of a test step that is usually an action)
    /// </summary>
    public bool? IsExpectedResult { get; set; }

    /// <summary>
    /// The desired prefix of the test step.
    /// </summary>
    public string Prefix { get; set; }

    /// <summary>
    /// The original keyword of the test step, is required in most cases, so we know the source language.
    /// </summary>
    public string Keyword { get; set; }

    /// <summary>
    /// The text of the test step with the value of the parameters.
    /// </summary>
    public ParameterizedText Text { get; set; }

    /// <summary>
    /// DocString argument of the step if specified. Otherwise <c>null</c>.
    /// </summary>
    public ParameterizedText DocStringArgument { get; set; }

    /// <summary>
    /// Table argument of the step if specified. Otherwise <c>null</c>.
    /// </summary>
    public ParameterizedText[][] TableArgument { get; set; }
}
