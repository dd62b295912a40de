/*
 * Writes a scenario outline's example rows to an Excel worksheet instead of the feature file when
 * one of its Examples blocks has a "@source:" tag. ReplaceExamples keeps that block, removes the
 * other Examples blocks, rewrites its header line if the columns differ, and passes the rows to
 * SaveExtenalExamples, which fills the worksheet and saves the workbook. Non-outline scenarios,
 * empty row sets and untagged outlines go to the base updater. Column order comes from the keys of
 * the first row dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using Gherkin.Ast;
using TechTalk.SpecFlow.Parser;
using ScenarioDefinition = Gherkin.Ast.StepsContainer;

namespace BelroDor.MTM.Synchronizer.Excel
{
    public class ExcelExamplesFeatureFileUpdater : FeatureFileUpdater
    {
        public ExcelExamplesFeatureFileUpdater(SpecFlowDocument document)
            : base(document)
        {
        }

        public override void ReplaceExamples(ScenarioDefinition scenarioDefinition, IDictionary<string, string>[] paramValues, string examplesText)
        {
            var scenarioOutline = scenarioDefinition as ScenarioOutline;
            // The fallback also covers an empty row set, so paramValues[0] below is never read
            // from an empty array.
            if (scenarioOutline == null || paramValues.Length == 0)
            {
                base.ReplaceExamples(scenarioDefinition, paramValues, examplesText);
                return;
            }

            string sourceTagPrefix = "@source:";
            // Only the first tagged Examples block is used, and every other block is removed
            // below, tagged or not.
            var examplesWithSource = scenarioOutline.Examples.FirstOrDefault(e => e.Tags.Any(t => t.Name.StartsWith(sourceTagPrefix)));
            if (examplesWithSource == null)
            {
                base.ReplaceExamples(scenarioDefinition, paramValues, examplesText);
                return;
            }

            foreach (var examples in scenarioOutline.Examples.Where(e => e != examplesWithSource))
                RemoveExamples(examples);

            var currentHeaders = examplesWithSource.TableHeader.Cells.Select(c => c.Value).ToArray();

            var outputHeaders = paramValues[0].Keys.ToArray();
            // SequenceEqual is order-sensitive, so reordered columns trigger the rewrite as well
            // as renamed ones.
            if (!currentHeaders.SequenceEqual(outputHeaders))
            {
                int insertAtRow = examplesWithSource.TableHeader.Location.Line;
                // Replaces only the header line and keeps its indentation: Gherkin columns are
                // 1-based, so a header at column 5 is passed as 4.
                ReplaceBlock(insertAtRow, insertAtRow, "| " + string.Join(" | ", outputHeaders) + " |", System.Math.Max(0, examplesWithSource.TableHeader.Location.Column - 1));
            }

            // Splits at the first colon only: "@source:data/cases.xlsx:Login" gives path
            // "data/cases.xlsx" and sheet "Login", while "@source:data/cases.xlsx" takes the
            // outline's name as the sheet.
            var sourceParts = examplesWithSource.Tags.First(t => t.Name.StartsWith(sourceTagPrefix)).Name.Substring(sourceTagPrefix.Length).Split(new[] { ':' }, 2);
            var excelFileRelativePath = sourceParts[0];
            var worksheetName = sourceParts.Length == 1 ? scenarioOutline.Name : sourceParts[1];
            SaveExtenalExamples(excelFileRelativePath, worksheetName, Document.SourceFilePath, paramValues);
        }

        public static void SaveExtenalExamples(string excelFileRelativePath, string worksheetName, string featureFilePath, IDictionary<string, string>[] paramValues)
        {
            SaveExtenalExamplesWithCulture(excelFileRelativePath, worksheetName, featureFilePath, paramValues);
        }

        private static void SaveExtenalExamplesWithCulture(string excelFileRelativePath, string worksheetName, string featureFilePath, IDictionary<string, string>[] paramValues)
        {
            // The workbook path is resolved relative to the feature file's folder, or the current
            // folder when the feature path has no directory part.
            var fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(featureFilePath) ?? ".", excelFileRelativePath));

            var workbook = LoadOrCreateWorkbook(fullPath, worksheetName);

            IXLWorksheet outputWorksheet;
            // If the named sheet is missing, the first sheet is overwritten instead; this also
            // finds a new workbook whose sheet name was shortened.
            if (!workbook.TryGetWorksheet(worksheetName, out outputWorksheet))
                outputWorksheet = workbook.Worksheets.First();

            outputWorksheet.Clear();
            // Every row dictionary must contain each key of the first one, because cells are
            // looked up by those keys.
            var outputHeaders = paramValues[0].Keys.ToArray();

            var headersRow = outputWorksheet.FirstRow();
            for (int i = 0; i < outputHeaders.Length; i++)
            {
                headersRow.Cell(i + 1).SetValue(outputHeaders[i]);
            }

            var nextRow = headersRow.RowBelow();
            foreach (var paramValue in paramValues)
            {
                for (int i = 0; i < outputHeaders.Length; i++)
                {
                    nextRow.Cell(i + 1).SetValue(paramValue[outputHeaders[i]]);
                }
                nextRow = nextRow.RowBelow();
            }

            workbook.SaveAs(fullPath);
        }

        private static XLWorkbook LoadOrCreateWorkbook(string fullPath, string worksheetName)
        {
            if (System.IO.File.Exists(fullPath))
                return new XLWorkbook(fullPath);

            var workbook = new XLWorkbook();
            // Excel limits sheet names to 31 characters, so longer names are cut and then trimmed.
            if (worksheetName.Length > 31)
                worksheetName = worksheetName.Substring(0, 31).Trim();
            workbook.Worksheets.Add(worksheetName);
            return workbook;
        }

        private void RemoveExamples(Examples examples)
        {
            RemoveBlock(this.GetFirstLine(examples), GetLastLine(examples));
        }
    }
}
