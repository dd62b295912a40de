/*
 * Gherkin keyword lookups; ParseStepKeyword returns a step's keyword and hands the rest of the
 * text back through remainingText.
 */
namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public interface IKeywordParser
    {
        string ParseStepKeyword(string text, out string remainingText);
        string GetPrimaryScenarioKeyword();
        string GetPrimaryScenarioOutlineKeyword();
        string[] GetScenarioKeywords();
        string[] GetScenarioOutlineKeywords();
    }
}
