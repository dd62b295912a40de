using System;
using System.Text.RegularExpressions;

namespace BelroDor.MTM.TfsIntegration
{
    /// <summary>
    /// VSTS whitespace proccessing methods
    /// </summary>
    public static class VstsCompatibility
    {

        /// <summary>
        /// VSTS removes whitespaces at the end and the beginning of the parsed step text
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string AddWhitespacesWhenParameterIsAtTextBoundary(string text)
        {
            // A parameter such as "<x> is set" gets a leading space, and "set to <y>" gets a
            // trailing one, so a parameter at either edge never touches the text boundary.
            if (Regex.IsMatch(text, "^\\<[^\\>]+\\>"))
                text = " " + text;
            if (Regex.IsMatch(text, "\\<[^\\>]+\\>$"))
                text = text + " ";
            return text;
        }

        /// <summary>
        /// Only a leading space followed by '@' is removed, and TrimStart then drops all leading
        /// whitespace. The trailing space added above is never removed here.
        /// </summary>
        public static string UndoAddWhitespacesWhenParameterIsAtTheBeginningOfStepText(string text)
        {
            if (text.StartsWith(" @"))
                return text.TrimStart();
            return text;
        }

    }
}
