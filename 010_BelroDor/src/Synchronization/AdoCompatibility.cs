using System.Text.RegularExpressions;
using BelroDor.Analyzing;
using BelroDor.Parsing;
using BelroDor.Utils;

namespace BelroDor.Synchronization;

/// <summary>
/// Utilitiy methods to provide compatibility between BelroDor and Azure DevOps integration
/// </summary>
public static class AdoCompatibility
{
    /// <summary>
    /// Azure DevOps strips whitespaces at the beginning and at the end when storing step text.
    /// This affects step ordinals in features as parameters directy at the beginning or at the
    /// end results in a SHA mismatch.
    /// This method inserts whitespace to compensate for this.
    /// </summary>
    /// <param name="text">Text to check</param>
    public static string AddWhitespacesWhenParameterIsAtTextBoundary(string text)
    {
        // A leading "<name>" parameter gets one space in front, so "<count> items" becomes "
        // <count> items".
        if (Regex.IsMatch(text, @"^\<[^\>]+\>"))
            text = " " + text;

        // Checked after the leading case, so a text like "<a> and <b>" gets a space at both ends.
        if (Regex.IsMatch(text, @"\<[^\>]+\>$"))
            text += " ";

        return text;
    }

    public static ParameterizedText AddWhitespacesWhenParameterIsAtTextBoundary(ParameterizedText text)
    {
        // First() and Last() throw on an empty parts list, so callers must pass at least one part.
        var first = text.Parts.First();
        var last = text.Parts.Last();

        // Returns the same instance when neither end is a parameter; a new instance is built only
        // when a space is added.
        if (!first.IsParameter && !last.IsParameter)
            return text;

        IEnumerable<ParameterizedTextPart> parts = text.Parts.AsEnumerable();

        if (first.IsParameter)
            parts = parts.InsertBefore(ParameterizedTextPart.Literal(" "));

        if (last.IsParameter)
            parts = parts.AddAfter(ParameterizedTextPart.Literal(" "));

        return new ParameterizedText(parts.ToArray());
    }

    /// <summary>
    /// Azure DevOps strips whitespaces at the beginning and at the end when storing step text.
    /// This affects step ordinals in features as parameters directy at the beginning or at the
    /// end results in a SHA mismatch.
    /// This method reverts <see cref="AddWhitespacesWhenParameterIsAtTextBoundary(string)"/>
    /// </summary>
    /// <param name="text">Text to check</param>
    public static string UndoAddWhitespacesWhenParameterIsAtTheBeginningOfStepText(string text)
    {
        // Only a leading space before "@" is removed, and TrimStart then strips every leading
        // whitespace character, not just the one added space.
        if (text.StartsWith(" @"))
            return text.TrimStart();

        return text;
    }
}
