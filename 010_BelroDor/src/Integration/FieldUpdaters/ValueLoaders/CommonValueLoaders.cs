/*
 * Registers each field value loader in the BoDi container as an IFieldValueLoader under its own
 * name. The placeholder resolver later resolves a dictionary of IFieldValueLoader from the
 * container and looks loaders up by that name. The name is what a value refers to, as
 * "{feature-name:HTML}" or as a leading "{!HTML}".
 */
using BoDi;

namespace BelroDor.Integration.FieldUpdaters.ValueLoaders
{
    public static class CommonValueLoaders
    {
        /// <summary>
        /// Registration name of the text-to-Markdown loader, kept as a constant so other code can
        /// name that loader without repeating the literal.
        /// </summary>
        public const string TextToMarkdown = nameof(TextToMarkdown);

        public static void Register(IObjectContainer container)
        {
            container.RegisterTypeAs<UnixPathValueLoader, IFieldValueLoader>("Unix");
            container.RegisterTypeAs<WindowsPathValueLoader, IFieldValueLoader>("Windows");
            container.RegisterTypeAs<TextToHtmlValueLoader, IFieldValueLoader>("HTML");
            container.RegisterTypeAs<HtmlEncodeValueLoader, IFieldValueLoader>("HtmlEncode");
            container.RegisterTypeAs<MarkdownToHtmlValueLoader, IFieldValueLoader>("MarkdownToHtml");
            container.RegisterTypeAs<TextToMarkdownValueLoader, IFieldValueLoader>(TextToMarkdown);
            container.RegisterTypeAs<UnderscoreToSpaceValueLoader, IFieldValueLoader>("UnderscoreToSpace");
            container.RegisterTypeAs<ReqnrollToIdentifierLoader, IFieldValueLoader>("ReqnrollToIdentifier");
            container.RegisterTypeAs<ReqnrollToNamespaceWithDotLoader, IFieldValueLoader>("ReqnrollToNamespaceWithDot");
            container.RegisterTypeAs<EmptyFolderToDotLoader, IFieldValueLoader>("EmptyFolderToDot");
            container.RegisterTypeAs<AddFolderSeparatorLoader, IFieldValueLoader>("AddFolderSeparator");
        }

    }
}
