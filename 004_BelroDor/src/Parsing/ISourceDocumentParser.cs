/*
 * Parser service that turns parser arguments into a source document.
 */
using BelroDor.Plugins;

namespace BelroDor.Parsing
{
    public interface ISourceDocumentParser : IService<SourceDocumentParserArgs>
    {
        ISourceDocument Parse(SourceDocumentParserArgs args);
    }
}
