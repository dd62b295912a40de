/*
 * Gherkin step block kinds; None is zero, the default.
 */
namespace BelroDor.Gherkin;

public enum ScenarioBlock
{
    None,
    Given,
    When,
    Then,
}
