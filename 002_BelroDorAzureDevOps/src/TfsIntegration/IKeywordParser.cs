/*
 * Splits a step keyword off text and returns test-case keywords selected by a data-driven flag.
 */
namespace BelroDor.AzureDevOps.TfsIntegration;

public interface IKeywordParser
{
    string ParseStepKeyword(string text, out string remainingText, out string stepPrefix);

    string GetPrimaryLocalTestCaseKeyword(bool isDataDriven);

    string[] GetLocalTestCaseKeywords(bool isDataDriven);
}
