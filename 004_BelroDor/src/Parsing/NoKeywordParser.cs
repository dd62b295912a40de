/*
 * A keyword parser for sources without step keywords. It accepts all text and offers no keywords.
 */
using System;

namespace BelroDor.Parsing
{
    public class NoKeywordParser : IKeywordParser
    {
        public static readonly NoKeywordParser Instance = new NoKeywordParser();

        /// <summary>
        /// Always succeeds, returning no keyword, no prefix and the whole text as remaining.
        /// </summary>
        public bool TryParseStepKeyword(string text, out string keyword, out string remainingText, out string stepPrefix)
        {
            keyword = null;
            remainingText = text;
            stepPrefix = null;
            return true;
        }

        public string GetPrimaryLocalTestCaseKeyword(bool isDataDriven)
        {
            return null;
        }

        public string[] GetLocalTestCaseKeywords(bool isDataDriven)
        {
            return Array.Empty<string>();
        }

        public string GetPrimaryLocalTestCaseParametersKeyword()
        {
            return null;
        }
    }
}
