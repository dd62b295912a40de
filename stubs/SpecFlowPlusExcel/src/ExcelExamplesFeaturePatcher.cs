// Stand-in for the examples patcher of the SpecFlow+ Excel plug-in (SpecFlow.Plus.Excel.SpecFlowPlugin,
// not served), which the synchronizer loads by its file name (ProjectSynchronizer.ApplyExcelExamples):
// an Examples block tagged @source:<workbook>[:<sheet>] gets the rows of that sheet, read with
// ClosedXML, as its body. The workbook path is relative to the feature file; without a sheet part the
// outline's name names the sheet, and a missing sheet means the first one (as ExcelExamplesFeatureFileUpdater
// writes them). The first row of the sheet holds the column names. As a SpecFlow generator plug-in, it
// has the generator read the feature files the same way.
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Gherkin;
using Gherkin.Ast;
using TechTalk.SpecFlow.Generator.Configuration;
using TechTalk.SpecFlow.Generator.Plugins;
using TechTalk.SpecFlow.Generator.UnitTestConverter;
using TechTalk.SpecFlow.Infrastructure;
using TechTalk.SpecFlow.Parser;
using TechTalk.SpecFlow.UnitTestProvider;

[assembly: GeneratorPlugin(typeof(SpecFlow.Plus.Excel.SpecFlowPlugin.ExcelExamples.ExcelExamplesGeneratorPlugin))]

namespace SpecFlow.Plus.Excel.SpecFlowPlugin.ExcelExamples
{
    public class ExcelExamplesGeneratorPlugin : IGeneratorPlugin, IGherkinParserFactory
    {
        private BoDi.IObjectContainer container;

        public void Initialize(GeneratorPluginEvents generatorPluginEvents, GeneratorPluginParameters generatorPluginParameters, UnitTestProviderConfiguration unitTestProviderConfiguration)
        {
            generatorPluginEvents.CustomizeDependencies += (sender, args) =>
            {
                container = args.ObjectContainer;
                container.RegisterInstanceAs<IGherkinParserFactory>(this);
            };
        }

        public IGherkinParser Create(IGherkinDialectProvider dialectProvider) => Create(new CultureInfo(dialectProvider.DefaultDialect.Language));

        public IGherkinParser Create(CultureInfo defaultLanguage) => new PatchingGherkinParser(defaultLanguage, container.Resolve<ITagFilterMatcher>());
    }

    /// <summary>Reads the rows of the workbooks into a document, which may come without rows.</summary>
    public class PatchingGherkinParser : SpecFlowGherkinParser, IGherkinParser
    {
        private readonly ExcelExamplesFeaturePatcher patcher;

        public PatchingGherkinParser(CultureInfo defaultLanguage, ITagFilterMatcher tagFilterMatcher) : base(defaultLanguage)
        {
            patcher = new ExcelExamplesFeaturePatcher(null, tagFilterMatcher);
        }

        SpecFlowDocument IGherkinParser.Parse(TextReader featureFileReader, SpecFlowDocumentLocation documentLocation)
        {
            return patcher.PatchDocument(Parse(featureFileReader, documentLocation));
        }

        protected override void CheckSemanticErrors(SpecFlowDocument specFlowDocument)
        {
            try
            {
                base.CheckSemanticErrors(specFlowDocument);
            }
            catch (SemanticParserException ex) when (ex.Message.EndsWith("has no examples defined"))
            {
            }
        }
    }

    public class ExcelExamplesFeaturePatcher
    {
        private readonly ITagFilterMatcher tagFilterMatcher;

        public ExcelExamplesFeaturePatcher(SpecFlowProjectConfiguration configuration, ITagFilterMatcher tagFilterMatcher)
        {
            this.tagFilterMatcher = tagFilterMatcher;
        }

        public SpecFlowDocument PatchDocument(SpecFlowDocument document)
        {
            var feature = document.SpecFlowFeature;
            if (feature == null)
                return document;
            var children = feature.Children.Select(child => child is ScenarioOutline outline ? PatchOutline(outline, document.SourceFilePath) : child).ToArray();
            var patched = new SpecFlowFeature(feature.Tags.ToArray(), feature.Location, feature.Language, feature.Keyword, feature.Name, feature.Description, children);
            return new SpecFlowDocument(patched, document.Comments.ToArray(), document.DocumentLocation);
        }

        private ScenarioOutline PatchOutline(ScenarioOutline outline, string featureFilePath)
        {
            var examples = outline.Examples.Select(e => tagFilterMatcher.GetTagValue("source", e.Tags.Select(t => t.Name.TrimStart('@')), out var source)
                ? new Examples(e.Tags.ToArray(), e.Location, e.Keyword, e.Name, e.Description, e.TableHeader, ReadRows(source, outline.Name, featureFilePath, e.TableHeader))
                : e).ToArray();
            return new ScenarioOutline(outline.Tags.ToArray(), outline.Location, outline.Keyword, outline.Name, outline.Description, outline.Steps.ToArray(), examples);
        }

        /// <summary>The rows below the first one, in the order of the feature file's header; they stand at the header's location.</summary>
        private static TableRow[] ReadRows(string source, string outlineName, string featureFilePath, TableRow header)
        {
            var parts = source.Split(new[] { ':' }, 2);
            using (var workbook = new XLWorkbook(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(featureFilePath) ?? ".", parts[0]))))
            {
                if (!workbook.TryGetWorksheet(parts.Length == 1 ? outlineName : parts[1], out var sheet))
                    sheet = workbook.Worksheets.First();
                var columns = sheet.FirstRowUsed().CellsUsed().ToDictionary(c => c.GetString(), c => c.Address.ColumnNumber);
                return sheet.RowsUsed().Skip(1).Select(row => new TableRow(header.Location, header.Cells
                    .Select(h => new TableCell(h.Location, columns.TryGetValue(h.Value, out var column) ? row.Cell(column).GetFormattedString() : "")).ToArray())).ToArray();
            }
        }
    }
}
