using System;
using System.Text.RegularExpressions;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public static class VstsCompatibility
    {
        public static string AddWhitespacesWhenParameterIsAtTextBoundary(string text)
        {
            // VSTS renders the spaces weirdly at the beginning and the end -> we just add back the spaces
            if (Regex.IsMatch(text, @"^\<[^\>]+\>"))
                text = " " + text;
            if (Regex.IsMatch(text, @"\<[^\>]+\>$"))
                text = text + " ";

            return text;
        }

        public static string UndoAddWhitespacesWhenParameterIsAtTheBeginningOfStepText(string text)
        {
            // NOTE: in VSTS, when the step text is starting with a parameter, a space is added at the beginning that we remove now.
            if (text.StartsWith(" @"))
                return text.TrimStart();
            return text;
        }
    }
}
