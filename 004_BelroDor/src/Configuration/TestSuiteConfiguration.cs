/*
 * Describes how to find a test suite: by title search, numeric id or path, optionally within a
 * named test plan. CheckConfiguration requires one locator and allows no two together. With
 * allowRootSuite, a test plan alone may stand in. ToString renders whichever locator identifies
 * the suite.
 */
using System;

namespace BelroDor.Configuration;

public class TestSuiteConfiguration
{
    public string? TitleSearch { get; set; }

    public int? Id { get; set; }

    public string? Path { get; set; }

    /// <summary>
    ///  Name of the test plan for the test suite.
    /// </summary>
    public string? TestPlan { get; set; }

    [Obsolete("Use 'testPlan' instead")]
    public int? TestPlanId { get; set; }

    [Obsolete("Use 'titleSearch' instead")]
    public string? Name { get; set; }

    /// <exception cref="BelroDorConfigurationException"></exception>
    public virtual void CheckConfiguration(bool allowRootSuite = false, bool testPlanMandatory = false)
    {
        if (!allowRootSuite && string.IsNullOrWhiteSpace(TitleSearch) && (!Id.HasValue && string.IsNullOrWhiteSpace(Path)))
        {
            throw new BelroDorConfigurationException(ConfigErrorCode.SuiteBothNameAndIdSpecified, "Either 'path', 'id' or 'titleSearch' must be specified for 'testSuite' configuration.");
        }

        // With allowRootSuite, a testPlan alone also passes, so only the plan is named.
        if (allowRootSuite && string.IsNullOrWhiteSpace(TitleSearch) && (!Id.HasValue && string.IsNullOrWhiteSpace(Path) && string.IsNullOrWhiteSpace(TestPlan)))
        {
            throw new BelroDorConfigurationException(ConfigErrorCode.SuiteBothNameAndIdSpecified, "Either 'testPlan', 'path', 'id' or 'titleSearch' must be specified for Test Suite configuration.");
        }

        // No two locators may be combined, though any of them may still be paired with testPlan.
        if (!string.IsNullOrWhiteSpace(TitleSearch) && Id.HasValue ||
            (!string.IsNullOrWhiteSpace(Path) && Id.HasValue) ||
            (!string.IsNullOrWhiteSpace(TitleSearch) && !string.IsNullOrWhiteSpace(Path)))
        {
            throw new BelroDorConfigurationException(ConfigErrorCode.SuiteBothNameAndIdSpecified,  "Either 'path', 'id' or 'titleSearch' must be specified for 'testSuite' configuration.");
        }

        if (testPlanMandatory && string.IsNullOrWhiteSpace(TestPlan))
        {
            throw new BelroDorConfigurationException(ConfigErrorCode.SuiteTestPlanNotSpecified, "'testPlan' must be specified for 'testSuite' configuration.");
        }
    }

    public override string ToString()
    {
        // Id wins, then TitleSearch, then Path with leading slashes trimmed and one slash added.
        // Id 42 gives #42, Path Area/Sub or /Area/Sub gives /Area/Sub, and nothing set gives /.
        return Id.HasValue ? $"#{Id.Value}" : TitleSearch ?? "/" + Path?.TrimStart('/');
    }
}
