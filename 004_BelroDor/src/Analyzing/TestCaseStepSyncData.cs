namespace BelroDor.Analyzing;

/// <summary>
/// One step of an <see cref="ArtifactSyncData"/>.
/// </summary>
public class TestCaseStepSyncData
{
    public bool IsInvalid { get; set; }

    public int? StepId { get; set; }

    /// <summary>
    /// Null when the source does not tell; only true counts as an outcome (Then) step.
    /// </summary>
    public bool? IsOutcomeStep { get; set; }

    public string Prefix { get; set; }

    public string Keyword { get; set; }

    public ParameterizedText Text { get; set; }

    public ParameterizedText DocStringArgument { get; set; }

    public ParameterizedText[][] TableArgument { get; set; }
}
