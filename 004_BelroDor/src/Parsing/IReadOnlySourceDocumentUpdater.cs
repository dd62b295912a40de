/*
 * Internal updater that exposes a custom skip message.
 */
namespace BelroDor.Parsing;

interface IReadOnlySourceDocumentUpdater : ISourceDocumentUpdater
{
    string CustomSkipMessage { get; }
}
