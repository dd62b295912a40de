/*
 * Renders a Markdown string to HTML with an extended Markdig pipeline, then converts line endings
 * to the platform newline.
 */
using System;
using System.Text.RegularExpressions;
using Markdig;

namespace BelroDor.Integration.FieldUpdaters.ValueLoaders
{
    public class MarkdownToHtmlValueLoader : IFieldValueLoader
    {
        /// <summary>
        /// Built lazily on first use and then reused for every conversion by this instance; tables,
        /// task lists, diagrams, auto-links and other extensions are enabled.
        /// </summary>
        private readonly Lazy<MarkdownPipeline> _pipeline = new Lazy<MarkdownPipeline>(() =>
            new MarkdownPipelineBuilder()
                .UseCustomContainers()
                .UseDefinitionLists()
                .UseEmphasisExtras()
                .UseGridTables()
                .UsePipeTables()
                .UseListExtras()
                .UseTaskLists()
                .UseDiagrams()
                .UseAutoLinks()
                .Build());
        
        public object LoadValueFromString(string value)
        {
            var html = Markdown.ToHtml(value, _pipeline.Value);
            
            //replace carriage returns and line feeds with environment newlines
            html = Regex.Replace(html, @"\r?\n", Environment.NewLine);
            
            return html;
        }
    }
}
