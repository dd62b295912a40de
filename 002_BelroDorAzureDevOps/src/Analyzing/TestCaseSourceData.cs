using System;
using System.Collections.Generic;
using BelroDor.AzureDevOps.Utils;
using System.Linq;

namespace BelroDor.AzureDevOps.Analyzing;

/// <summary>
/// Collects all test case data that is gathered from the feature file to be synchronized.
/// </summary>
public class TestCaseSourceData
{
    /// <summary>
    /// Only the explicit flag. IsInvalid also reports invalid steps.
    /// </summary>
    private bool _isInvalid;

    /// <summary>
    /// Title of the test case.
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    /// Prefix to be added to the start of Title (separated by ": ")
    /// </summary>
    public string TitlePrefix { get; set; }

    /// <summary>
    /// Indicates whether the test case is data driven.
    /// </summary>
    public bool IsDataDriven => ParamValues is { Length: > 0 };

    /// <summary>
    /// Definitions come from the first row only. The sequence is empty when the test case is not
    /// data driven.
    /// </summary>
    public IEnumerable<TestCaseParameterDefinition> ParameterDefinitions => IsDataDriven ? ParamValues[0].Select(pv => pv.ParameterDefinition) : Enumerable.Empty<TestCaseParameterDefinition>();

    public bool IsInvalid
    {
        // Setting false does not clear invalid steps. The getter still returns true while any step
        // is invalid.
        get => _isInvalid || TestSteps.Any(ts => ts.IsInvalid);
        set => _isInvalid = value;
    }

    /// <summary>
    /// The title of the test case, prefixed with <see cref="TitlePrefix"/> when it is specified.
    /// </summary>
    public string TitleWithPrefix => TitlePrefix != null ? TitlePrefix + ": " + Title : Title;

    /// <summary>
    /// A list of links - related work items that have to be created or updated on synchronization.
    /// </summary>
    public LinkData[] Links { get; set; } = [];

    /// <summary>
    /// A list of attached files.
    /// </summary>
    public AttachedFileData[] AttachedFiles { get; set; } = [];

    /// <summary>
    /// <para>
    /// List of tags which are relevant to the synchronization process. This list is converted to the actual tag string on the Test Case work item.
    /// </para>
    /// <para>
    /// In this property, you can include tags that you extract and interpret from the feature file.
    /// Use <see cref="Links"/> property for the tags that represent related work item links (specified in <see cref="BelroDorConfiguration.Synchronization"/> -> <see cref="BelroDorConfiguration.Synchronization.Links"/>.
    /// Use <see cref="TitlePrefix"/> property for the tags that contain the reference to the parent feature (specified in <see cref="BelroDorConfiguration.Synchronization"/> -> <see cref="BelroDorConfiguration.Synchronization.ParentLinkTagPrefix"/>.
    /// Use <see cref="IsInvalid"/> property for the tags that you use to mark the test cases as unusable (e.g. @ignore, @draft).
    /// </para>
    /// </summary>
    public string[] Tags { get; set; } = Array.Empty<string>();

    /// <summary>
    /// A list of test steps for the test case.
    /// </summary>
    public List<TestStepSourceData> TestSteps { get; set; } = new List<TestStepSourceData>();

    /// <summary>
    /// A list of the parameter values provided with <see cref="TestStepSourceData.TableArgument"/> property of the test steps.
    /// Each members specifies the values for each parameter for one test case instance.
    /// </summary>
    public TestCaseParameters[] ParamValues { get; set; } = Array.Empty<TestCaseParameters>();

    /// <summary>
    /// A shallow copy: Links, TestSteps, ParamValues and the other arrays are shared with the
    /// original. Reassigning a property on the copy leaves the original unchanged, but mutating a
    /// shared list changes both.
    /// </summary>
    internal TestCaseSourceData MemberwiseClone()
    {
        return (TestCaseSourceData)base.MemberwiseClone();
    }
}
