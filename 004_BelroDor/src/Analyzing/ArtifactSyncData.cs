using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Analyzing;

/// <summary>
/// The synchronizable content of a local artifact or of a remote work item: title, steps, data
/// rows, tags, links and attached files.
/// </summary>
public class ArtifactSyncData
{
    private bool _isInvalid;

    public string Title { get; set; }

    public string TitlePrefix { get; set; }

    public string TitleWithPrefix => TitlePrefix != null ? TitlePrefix + ": " + Title : Title;

    public bool IsDataDriven => ParamValues is { Length: > 0 };

    /// <summary>
    /// The parameter definitions given by the source (such as typed data columns); null when the
    /// source specifies none.
    /// </summary>
    public TestCaseParameterDefinition[] SpecifiedParameterDefinitions { get; set; }

    /// <summary>
    /// The specified parameter definitions, or else those of the first data row.
    /// </summary>
    public IEnumerable<TestCaseParameterDefinition> ParameterDefinitions
    {
        get => SpecifiedParameterDefinitions ??
               (IsDataDriven ? ParamValues[0].Select(pv => new TestCaseParameterDefinition(pv.ParameterName)) : Enumerable.Empty<TestCaseParameterDefinition>());
        set => SpecifiedParameterDefinitions = value?.ToArray();
    }

    public bool IsInvalid
    {
        // Setting false does not clear invalid steps.
        get => _isInvalid || TestSteps.Any(ts => ts.IsInvalid);
        set => _isInvalid = value;
    }

    public LinkData[] Links { get; set; } = [];

    public AttachedFileData[] AttachedFiles { get; set; } = [];

    public string[] Tags { get; set; } = Array.Empty<string>();

    public List<TestCaseStepSyncData> TestSteps { get; set; } = new List<TestCaseStepSyncData>();

    public TestCaseDataRow[] ParamValues { get; set; } = Array.Empty<TestCaseDataRow>();

    /// <summary>
    /// The names of the parameters that the steps (text, doc string and table cells) refer to, in
    /// order of first use.
    /// </summary>
    public string[] GetParameterNamesFromSteps()
    {
        return TestSteps
            .SelectMany(s => new[] { s.Text, s.DocStringArgument }.Concat(s.TableArgument?.SelectMany(r => r) ?? []))
            .Where(t => t != null)
            .SelectMany(t => t.Parts)
            .Where(p => p.IsParameter)
            .Select(p => p.ParameterName)
            .Distinct()
            .ToArray();
    }

    internal new ArtifactSyncData MemberwiseClone()
    {
        return (ArtifactSyncData)base.MemberwiseClone();
    }
}
