/*
 * Supplies scenario keywords and splits step text into keyword and remainder.
 */
namespace BelroDor.MTM.Interfaces.TfsIntegration
{
    public interface IKeywordParser
    {
        string[] GetScenarioKeywords();
        string[] GetScenarioOutlineKeywords();
        string ParseStepKeyword(string text, out string remainingText);
    }
}
