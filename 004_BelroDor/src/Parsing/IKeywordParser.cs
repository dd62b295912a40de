/*
 * Parses step keywords and supplies test case keywords, which differ for data-driven cases.
 */
namespace BelroDor.Parsing;

public interface IKeywordParser
{
    /// <summary>
    /// On success, the out values return the keyword, the text after it and the step prefix.
    /// </summary>
    bool TryParseStepKeyword(string text, out string keyword, out string remainingText, out string stepPrefix);
    string GetPrimaryLocalTestCaseKeyword(bool isDataDriven);
    string[] GetLocalTestCaseKeywords(bool isDataDriven);
    string GetPrimaryLocalTestCaseParametersKeyword();
}
