/*
 * Maps scenario data onto test case fields: it prefixes titles with a keyword, and places each
 * step as an action or an expected result. It also builds a "Parameters:" step listing the
 * scenario parameters and renders data tables as aligned plain-text rows. Its virtual members and
 * protected flags let subclasses change step layout and handling of empty values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.Analyzing;
using BelroDor.Integration.TestCaseManagement;

namespace BelroDor.Synchronization
{
    public class TestCaseFormatter : ITestCaseFormatter
    {
        public const string ParameterListStepPrefix = "Parameters:";

        protected readonly bool _useExpectedResultForThenSteps;
        protected readonly bool _synchronizeDataTableAsPlainText;
        protected readonly bool _prefixTitle;

        /// <summary>
        /// Takes the three formatting switches from the settings. The internal constructor's
        /// defaults (no expected results, no plain-text tables, prefixed titles) apply only when it
        /// is called directly.
        /// </summary>
        public TestCaseFormatter(BelroDorSettings settings)
            : this(
                  settings.UseExpectedResultForThenSteps,
                  settings.SynchronizeDataTableAsPlainText,
                  settings.PrefixTitle
            )
        {}

        internal TestCaseFormatter(
            bool useExpectedResultForThenSteps = false,
            bool synchronizeDataTableAsPlainText = false,
            bool prefixTitle = true)
        {
            _useExpectedResultForThenSteps = useExpectedResultForThenSteps;
            _synchronizeDataTableAsPlainText = synchronizeDataTableAsPlainText;
            _prefixTitle = prefixTitle;
        }

        public string FormatTestCaseTitle(string keyword, string scenarioName)
        {
            // With a non-empty keyword such as "Scenario", the result is "Scenario: Login". With
            // prefixing off or an empty keyword, only the name is returned.
            if (_prefixTitle && !string.IsNullOrEmpty(keyword))
                return keyword + ": " + scenarioName;

            return scenarioName;
        }

        protected bool UseExpectedResultFor(TestCaseStepSyncData testCaseStepSyncData)
        {
            // IsOutcomeStep is compared with true, so a null value counts as not an outcome step.
            return
                testCaseStepSyncData.IsOutcomeStep == true && _useExpectedResultForThenSteps;
        }

        public virtual TestStepData FormatStep(TestCaseStepSyncData testCaseStepSyncData)
        {
            TestStepData testStepData = new TestStepData();

            // Each step goes into exactly one of the two slots, and the other stays null.
            if (UseExpectedResultFor(testCaseStepSyncData))
                testStepData.ExpectedResultStep = testCaseStepSyncData;
            else
                testStepData.ActionStep = testCaseStepSyncData;

            return testStepData;
        }

        public virtual TestStepData FormatParameterListStep(TestCaseParameterDefinition[] parameterDefinitions)
        {
            // Each parameter contributes ", ", "name = " and the parameter itself, and Skip(1)
            // drops the leading separator. So parameters a and b produce: "a = ", a, ", ", "b = ",
            // b. An empty array yields empty text.
            var actionStep = new TestCaseStepSyncData
            {
                Prefix = ParameterListStepPrefix,
                Text = new ParameterizedText(
                    parameterDefinitions.SelectMany(pd =>
                        new[]
                        {
                            ParameterizedTextPart.Literal(", "),
                            ParameterizedTextPart.Literal(pd.ParameterName + " = "),
                            ParameterizedTextPart.Parameter(pd.ParameterName)
                        }
                    ).Skip(1).ToArray()
                ).TrimEnd()
            };

            return new TestStepData { ActionStep = actionStep };
        }

        /// <summary>
        /// Does nothing here; subclasses may override it to fill an empty action.
        /// </summary>
        public virtual void SetEmptyAction(TestStepData testStepData, string emptyValue)
        {}

        /// <summary>
        /// Does nothing here; subclasses may override it to fill an empty expected result.
        /// </summary>
        public virtual void SetEmptyExpectedResult(TestStepData testStepData, string emptyValue)
        {}

        public static ParameterizedText GetPlainTextTable(ParameterizedText[][] dataTable, string indent)
        {
            // An empty table, or one whose first row has no cells, renders as empty text.
            if (dataTable.Length == 0 || dataTable[0].Length == 0)
                return new ParameterizedText("");

            // The column count comes from the first row, and each width is the longest cell in
            // that column measured by Length.
            int[] columnWidths = Enumerable
                .Range(0, dataTable[0].Length)
                .Select(i => dataTable.Max(r => Length(r[i]))).ToArray();

            List<ParameterizedTextPart> tablePartsReverse = new List<ParameterizedTextPart>();
            
            foreach (var row in dataTable)
            {
                tablePartsReverse.Add(ParameterizedTextPart.Literal(indent + "|"));
                for (int i = 0; i < row.Length; i++)
                {
                    ParameterizedText cell = row[i];
                    tablePartsReverse.Add(ParameterizedTextPart.Literal(" "));
                    tablePartsReverse.AddRange(cell.Parts);
                    // Pads each cell to its column width before the closing bar. With width 5 and
                    // a 2-character cell, the row gets " ", the cell, three spaces and " |".
                    tablePartsReverse.Add(ParameterizedTextPart.Literal(new string(' ', columnWidths[i] - Length(cell)) + " |"));
                }
                tablePartsReverse.Add(ParameterizedTextPart.Literal(Environment.NewLine));
            }

            // Consolidate literals
            Stack<ParameterizedTextPart> consolidated = new Stack<ParameterizedTextPart>();
            foreach (var part in tablePartsReverse)
            {
                if (!part.IsParameter)
                {
                    if (consolidated.Count > 0 && !consolidated.Peek().IsParameter)
                    {
                        consolidated.Push(ParameterizedTextPart.Literal(consolidated.Pop().LiteralText + part.LiteralText));
                    }
                    else
                    {
                        consolidated.Push(part);
                    }
                }
                else
                {
                    consolidated.Push(part);
                }
            }

            // A stack enumerates from the top, so Reverse restores the original left-to-right
            // order.
            return new ParameterizedText(consolidated.Reverse().ToArray());
        }

        internal static int Length(ParameterizedText parameterizedText)
        {
            // A parameter is measured as its name length plus one; literals are measured by their
            // text length.
            return parameterizedText.Parts.Sum(p => p.IsParameter ? p.ParameterName.Length + 1 : p.LiteralText.Length);
        }
    }
}
