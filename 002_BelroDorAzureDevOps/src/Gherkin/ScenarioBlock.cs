/*
 * Enum of Gherkin step blocks, with None at zero before Given, When and Then.
 */
namespace BelroDor.AzureDevOps.Gherkin;

public enum ScenarioBlock
{
    None, Given, When, Then
}
