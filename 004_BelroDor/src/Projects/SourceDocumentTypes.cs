/*
 * String constants naming source document types, with Gherkin plus an Unknown value.
 */
using JetBrains.Annotations;

namespace BelroDor.Projects;

[PublicAPI]
public static class SourceDocumentTypes
{
    public const string Gherkin = "Gherkin";

    public const string Unknown = "Unknown";
}
