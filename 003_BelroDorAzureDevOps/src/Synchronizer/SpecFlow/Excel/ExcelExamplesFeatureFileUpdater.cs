/*
 * Keeps a scenario outline's examples in a spreadsheet instead of inline when one of its examples
 * blocks carries a "@source:" tag. ReplaceExamples hands the work to the base updater when the
 * definition is not an outline, when there are no parameter rows, or when no block has that tag.
 * Otherwise it removes every other examples block, rewrites the header row if the parameter names
 * changed, and sends all rows to SaveExtenalExamples. That method resolves the workbook path
 * against the feature file's folder, creates the workbook if it is missing, and rewrites one
 * worksheet completely.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Synchronizer.Gherkin;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using TechTalk.SpecFlow.Parser;

namespace BelroDor.AzureDevOps.Synchronizer.SpecFlow.Excel
{
    public class ExcelExamplesFeatureFileUpdater : FeatureFileUpdater
    {
        public ExcelExamplesFeatureFileUpdater(SpecFlowDocument document, BelroDorTracer tracer) : base(document, tracer)
        {
        }

        public override void ReplaceExamples(ScenarioDefinition scenarioDefinition, IDictionary<string, string>[] paramValues, string examplesText)
        {
            // The cast gives null for plain scenarios, which sends them to the base behaviour.
            var scenarioOutline = scenarioDefinition as ScenarioOutline;
            if (scenarioOutline == null || paramValues.Length == 0)
            {
                base.ReplaceExamples(scenarioDefinition, paramValues, examplesText);
                return;
            }

            var sourceTagPrefix = "@source:";
            // Only the first tagged block is kept, so if a second block has a "@source:" tag, the
            // loop below deletes it.
            var examplesWithSource = scenarioOutline.Examples.FirstOrDefault(e => e.Tags.Any(t => t.Name.StartsWith(sourceTagPrefix)));
            if (examplesWithSource == null)
            {
                base.ReplaceExamples(scenarioDefinition, paramValues, examplesText);    
                return;
            }

            foreach (var examples in scenarioOutline.Examples.Where(e => e != examplesWithSource))
                RemoveExamples(examples);

            var existingParamNames = examplesWithSource.TableHeader.Cells.Select(c => c.Value).ToArray();
            var paramNames = paramValues[0].Keys.ToArray();
            // SequenceEqual is order-sensitive, so the same names in a different order also cause
            // the header line to be rewritten.
            if (!existingParamNames.SequenceEqual(paramNames))
            {
                var firstHeaderLine = examplesWithSource.TableHeader.Location.Line;
                // The header is replaced on its single line and keeps its indentation, which is
                // the column minus one and never below zero. For example, names a and b produce "|
                // a | b |".
                ReplaceBlock(firstHeaderLine, firstHeaderLine, "| " + string.Join(" | ", paramNames) + " |", Math.Max(0, examplesWithSource.TableHeader.Location.Column - 1));
            }

            var sourceTag = examplesWithSource.Tags.First(t => t.Name.StartsWith(sourceTagPrefix));

            // Splitting with a count of 2 keeps any later colons in the sheet name, so
            // "@source:data.xlsx:Sheet:1" gives "data.xlsx" and "Sheet:1". A tag without a sheet
            // part uses the outline's name as the sheet name.
            var sourceParts = sourceTag.Name.Substring(sourceTagPrefix.Length).Split(new []{':'}, 2);
            var excelFileRelativePath = sourceParts[0];
            var workSheetName = sourceParts.Length == 1 ? scenarioOutline.Name : sourceParts[1];
            SaveExtenalExamples(excelFileRelativePath, workSheetName, Document.SourceFilePath, paramValues);
        }

        public static void SaveExtenalExamples(string excelFileRelativePath, string worksheetName, string featureFilePath, IDictionary<string, string>[] paramValues)
        {
            SaveExtenalExamplesWithCulture(excelFileRelativePath, worksheetName, featureFilePath, paramValues);
        }

        private static void SaveExtenalExamplesWithCulture(string excelFileRelativePath, string worksheetName, string featureFilePath, IDictionary<string, string>[] paramValues)
        {
            // If GetDirectoryName returns null, the relative path is resolved against ".".
            string fullPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(featureFilePath) ?? ".", excelFileRelativePath));
            var workbook = LoadOrCreateWorkbook(fullPath, worksheetName);
            IXLWorksheet worksheet;
            // Writing falls back to the first worksheet when the named one is absent. This also
            // happens for a new workbook whose sheet name was cut to 31 characters, because the
            // lookup still uses the full name.
            if (!workbook.TryGetWorksheet(worksheetName, out worksheet))
                worksheet = workbook.Worksheets.First();
            // Clearing first keeps rows from an earlier, longer example set from remaining below
            // the new data.
            worksheet.Clear();

            // The keys of the first row set the column order. Each later row is looked up by these
            // names, so a row that lacks one of them throws.
            var paramNames = paramValues[0].Keys.ToArray();

            var headerRow = worksheet.FirstRow();
            for (var i = 0; i < paramNames.Length; i++)
            {
                // ClosedXML columns start at 1, hence i + 1.
                headerRow.Cell(i + 1).SetValue(paramNames[i]);
            }
            var dataRow = headerRow.RowBelow();

            foreach (var values in paramValues)
            {
                for (var i = 0; i < paramNames.Length; i++)
                {
                    dataRow.Cell(i + 1).SetValue(values[paramNames[i]]);
                }
                dataRow = dataRow.RowBelow();
            }

            workbook.SaveAs(fullPath);
        }

        private static XLWorkbook LoadOrCreateWorkbook(string fullPath, string worksheetName)
        {
            if (File.Exists(fullPath))
                return new XLWorkbook(fullPath);

            var workbook = new XLWorkbook();
            // Excel limits sheet names to 31 characters, so longer names are cut and then trimmed
            // of edge whitespace.
            if (worksheetName.Length > 31)
                worksheetName = worksheetName.Substring(0, 31).Trim();
            workbook.Worksheets.Add(worksheetName);
            return workbook;
        }

        private void RemoveExamples(Examples examples)
        {
            // Deletes the whole block, from its first line to its last, tags included if
            // GetFirstLine starts there.
            RemoveBlock(GetFirstLine(examples), GetLastLine(examples));
        }
    }
}
