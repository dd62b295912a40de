/*
 * Synchronizes a test case's steps and parameter data with scenario data through the Azure DevOps
 * test management object model. SetTestSteps keeps any leading ignored steps at the top. It diffs
 * the remaining existing steps against the wanted ones so matching step objects are reused, writes
 * the new action list back as steps XML, then realigns the local data source columns with the
 * parameters the steps use. SetParameterValues relies on that column layout: it refreshes the
 * columns again, rebuilds the rows and the parameter-binding XML, and writes both back only when
 * something differs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Integration.TestCaseManagement;
using BelroDor.AzureDevOps.Utils;
using BelroDor.AzureDevOps.TfsIntegration.TypedWrappers;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    static class AdoTestCaseSynchronizer
    {
        /// <summary>
        /// Returns false without touching the test case when the diff finds no change. A null list
        /// means no wanted steps, so every existing non-ignored step is removed.
        /// </summary>
        internal static bool SetTestSteps(TestCase testCase, TestStepData[] testSteps, SyncSettings syncSettings)
        {
            if (testSteps == null)
                testSteps = new TestStepData[0];

            var newActions = new List<ITestAction>();
            // Ignored leading steps go into newActions first, so they stay at the top and are left
            // out of the diff.
            HandleLeadingIgnoredSteps(testCase, newActions, syncSettings);

            bool isChanged = CalculateStepDiffFromActions(testCase, testSteps, newActions);

            if (!isChanged)
                return false;

            //Save test case updated actions
            testCase.TestBase.Actions.Clear();

            // Only actions collected in newActions survive the Clear above, and they keep the
            // order they have there.
            newActions.ForEach(a => testCase.TestBase.Actions.Add(a));

            FlushTestCaseSteps(testCase);

            // Must run after the actions are replaced, because parameter names are read from the
            // current step texts.
            RefreshLocalDataSource(testCase);

            return true;
        }

        /// <summary>
        /// Matches old steps to wanted steps in order, like a simple sequence diff, and reuses old
        /// step objects where title and expected result match. Example: old [A,B,C], new [A,X,B]. A
        /// is kept. X is not the old head, but B appears later in new, so X is created. B then
        /// matches. C is left over and dropped, and the method returns true.
        /// </summary>
        private static bool CalculateStepDiffFromActions(TestCase testCase, TestStepData[] testSteps, List<ITestAction> newActions)
        {
            // Steps already in newActions are the preserved ignored ones, so they are excluded
            // from matching.
            var oldSteps = new Queue<ITestStep>(testCase.TestBase.Actions.OfType<ITestStep>()
                .Where(s => !newActions.Contains(s)));

            var newSteps = new Queue<Tuple<ParameterizedString, ParameterizedString>>(testSteps.Select(s => new Tuple<ParameterizedString, ParameterizedString>(
                s.HtmlTitle.ToParameterizedString(),
                s.HtmlExpectedResult.ToParameterizedString())));

            ITestStep CreateStepWithData(Tuple<ParameterizedString, ParameterizedString> s)
            {
                var step = testCase.TestBase.CreateTestStep();
                step.Title = s.Item1;
                step.ExpectedResult = s.Item2;
                step.Description = "";
                return step;
            }

            // Equality is the exact string form of both the title and the expected result.
            bool Compare(ITestStep s1, Tuple<ParameterizedString, ParameterizedString> s2)
            {
                return s1.Title.ToString().Equals(s2.Item1.ToString()) && s1.ExpectedResult.ToString().Equals(s2.Item2.ToString());
            }

            bool isChanged = false;
            while (newSteps.Any())
            {
                if (!oldSteps.Any())
                {
                    var newStep = CreateStepWithData(newSteps.Dequeue());
                    newActions.Add(newStep);
                    isChanged = true;
                    continue;
                }

                if (Compare(oldSteps.Peek(), newSteps.Peek()))
                {
                    newActions.Add(oldSteps.Dequeue());
                    newSteps.Dequeue();
                    continue;
                }

                // The old head appears later in the wanted list, so the wanted steps in front of
                // it are insertions. The heads did not match, so at least one step is created
                // before the loop stops at that same tuple instance.
                var sameStep = newSteps.FirstOrDefault(ns => Compare(oldSteps.Peek(), ns));
                if (sameStep != null)
                {
                    while (newSteps.Peek() != sameStep)
                    {
                        var newStep = CreateStepWithData(newSteps.Dequeue());
                        newActions.Add(newStep);
                    }
                    isChanged = true;
                    continue;
                }

                // The wanted head appears later in the old list, so the old steps before it count
                // as deleted and are dropped without being copied.
                var removeStep = oldSteps.FirstOrDefault(os => Compare(os, newSteps.Peek()));
                if (removeStep != null)
                {
                    while (oldSteps.Peek() != removeStep)
                    {
                        //removed from newActions since it has not been copied there
                        oldSteps.Dequeue();
                    }
                    isChanged = true;
                    continue;
                }

                // Neither head appears in the other queue. The old step object is reused with its
                // title and expected result overwritten, and its description is kept.
                var sNew = newSteps.Dequeue();
                var sOld = oldSteps.Dequeue();
                sOld.Title = sNew.Item1;
                sOld.ExpectedResult = sNew.Item2;
                newActions.Add(sOld);
                isChanged = true;
            }

            // Old steps still queued after every wanted step is placed were removed, which also
            // counts as a change.
            isChanged = isChanged || oldSteps.Any();
            return isChanged;
        }

        /// <summary>
        /// Serializes the current Actions into the steps field. Call it after Actions change, or
        /// the field keeps the old XML.
        /// </summary>
        internal static void FlushTestCaseSteps(TestCase testCase)
        {
            var xml = testCase.TestBase.GenerateXmlFromActions();
            testCase.FieldTracker.Set("Microsoft.VSTS.TCM.Steps", xml);
        }

        /// <summary>
        /// Does nothing unless step ignoring is enabled in the settings.
        /// </summary>
        private static void HandleLeadingIgnoredSteps(TestCase testCase, List<ITestAction> newActions, SyncSettings syncSettings)
        {

            if (!TestCaseSynchronizer.IsIgnoreTestCaseStepsEnabled(syncSettings))
                return;

            var ignorePrefixes = syncSettings.Configuration.Customizations.IgnoreTestCaseSteps.IgnoredPrefixes;

            newActions.AddRange(
                TestCaseParser.GetLeadingPrefixedTestSteps<ITestStep>(ts => ts.Title.ToHtmlString(),
                    testCase.TestBase.Actions.OfType<ITestStep>(),
                    ignorePrefixes));
        }

        /// <summary>
        /// Names come in order of first use, title before expected result for each step, with
        /// duplicates dropped. This order becomes the column order.
        /// </summary>
        public static string[] GetParameterNames(TestCase testCase)
        {
            return testCase.TestBase.Actions.OfType<ITestStep>().SelectMany(step => new[] { step.Title, step.ExpectedResult })
                .SelectMany(ps => ps.GetParameterNames())
                .Distinct()
                .ToArray();
        }

        private static string[] GetLocalDataSourceColumnNames(TestCase testCase)
        {
            return testCase.LocalDataSource.Columns.OfType<DataColumn>().Select(dc => dc.ColumnName).ToArray();
        }

        /// <summary>
        /// Makes the local data source columns equal the step parameters in order, keeping existing
        /// columns and their data. Example: parameters [p1,p2] and columns [p2,old]. old is
        /// removed, p1 is added as a string column at 0, and p2 already sits at 1.
        /// </summary>
        private static void RefreshLocalDataSource(TestCase testCase)
        {
            var parameterNames = GetParameterNames(testCase);
            var columnNames = GetLocalDataSourceColumnNames(testCase);

            // The check is order-sensitive: the same names in a different order still go on to
            // reordering.
            if (parameterNames.SequenceEqual(columnNames))
                return;

            var dataTable = testCase.LocalDataSource;

            foreach (var columnName in columnNames.Except(parameterNames))
                dataTable.Columns.Remove(columnName);

            for (var i = 0; i < parameterNames.Length; i++)
            {
                if (columnNames.Contains(parameterNames[i]))
                {
                    var dc = dataTable.Columns[parameterNames[i]];
                    if (dc.Ordinal != i)
                        dc.SetOrdinal(i);
                    continue;
                }

                dataTable.Columns.Add(parameterNames[i], typeof (string)).SetOrdinal(i);
            }
        }

        /// <summary>
        /// Builds an indented &lt;parameters&gt; fragment with one param element per column, each
        /// bound to "default", in column order. SetParameterValues compares this text with the
        /// stored Parameters value, so the output format affects change detection.
        /// </summary>
        internal static string GetParameterBindings(string[] columnNames)
        {
            var xmlSettings = new XmlWriterSettings
            {
                Indent = true,
                Encoding = Encoding.UTF8,
                OmitXmlDeclaration = true,
                ConformanceLevel = ConformanceLevel.Fragment
            };

            var sb = new StringBuilder();
            using (var xw = XmlWriter.Create(sb, xmlSettings))
            {
                xw.WriteStartElement("parameters");
                foreach (var columnName in columnNames)
                {
                    xw.WriteStartElement("param");
                    xw.WriteAttributeString("name", columnName);
                    xw.WriteAttributeString("bind", "default");
                    xw.WriteEndElement();
                }

                xw.WriteEndElement();

                xw.Flush();
                return sb.ToString();
            }
        }

        /// <summary>
        /// Produces one dictionary per row, mapping each column name to the cell's string form.
        /// DBNull cells become empty strings.
        /// </summary>
        private static IDictionary<string, string>[] ConvertDataTableToListOfDictionaries(DataTable dataTable)
        {
            return dataTable.Rows.OfType<DataRow>()
                .Select(row => dataTable.Columns.OfType<DataColumn>().Select(c => new { ColumnName = c.ColumnName, Value = row[c.Ordinal].ToString() })
                    .ToDictionary(r => r.ColumnName, r => r.Value))
                .ToArray();
        }

        private static string GetLocalDataSourceXml(DataTable localDataSource)
        {
            var xmlSettings = new XmlWriterSettings
            {
                Indent = true
            };

            var sb = new StringBuilder();
            using (var xw = XmlWriter.Create(sb, xmlSettings))
            {
                // Requires the table to belong to a DataSet. Pending row changes are committed
                // first, and then the whole DataSet is written with its schema.
                localDataSource.DataSet.AcceptChanges();
                localDataSource.DataSet.WriteXml(xw, XmlWriteMode.WriteSchema);
            }

            return sb.ToString();
        }

        private static void FlushLocalDataSource(TestCase testCase)
        {
            var xml = GetLocalDataSourceXml(testCase.LocalDataSource);
            testCase.FieldTracker.Set("Microsoft.VSTS.TCM.LocalDataSource", xml);
        }

        /// <summary>
        /// Returns false when both the bindings XML and the row values already match; otherwise it
        /// replaces all rows. Values for names that are not columns are dropped, and a set that
        /// names the same parameter twice makes ToDictionary throw.
        /// </summary>
        internal static bool SetParameterValues(TestCase testCase, TestCaseParameters[] paramValues)
        {
            //Fist refresh data source based on the step texts
            RefreshLocalDataSource(testCase);

            if (paramValues == null)
                paramValues = new TestCaseParameters[0];

            var columnNames = GetLocalDataSourceColumnNames(testCase);
            string parameterBindings = GetParameterBindings(columnNames);

            var localDataSourceContent = paramValues
                .Select(pv => pv.Where(item => columnNames.Contains(item.ParameterName))
                .ToDictionary(item => item.ParameterName, item => item.Value))
                .ToArray();

            var dataTableAsList = ConvertDataTableToListOfDictionaries(testCase.LocalDataSource);

            if (parameterBindings.Equals(testCase.Parameters) &&
                localDataSourceContent.SequenceEqual(dataTableAsList, DictionaryEquivalenceComparer<string, string>.Instance))
                return false;

            // Clear removes rows only, so the columns set up by RefreshLocalDataSource stay.
            testCase.LocalDataSource.Clear();

            foreach (var paramValue in paramValues)
            {
                // A parameter missing from a set gets an empty string in its column.
                var row = columnNames.Select(columnName => paramValue.TryGetValue(columnName, out var value) ? value : "")
                    .ToArray();
                testCase.LocalDataSource.Rows.Add(row);
            }
            FlushLocalDataSource(testCase);

            testCase.Parameters = parameterBindings;

            return true;
        }

        public static TestCaseParameters[] GetParameterValues(TestCase testCase)
        {
            var dataTableAsList = ConvertDataTableToListOfDictionaries(testCase.LocalDataSource);
            var paramValues = dataTableAsList.Select(pv => new TestCaseParameters(pv.Select(p => new TestCaseParameterData(p.Key, p.Value, null))))
                .ToArray();
            return paramValues;
        }

        /// <summary>
        /// Returns false when the data source field is already null, empty or whitespace. Only that
        /// field is cleared; Parameters and the in-memory table are left as they are.
        /// </summary>
        public static bool ClearParameterValues(TestCase testCase)
        {
            if (string.IsNullOrWhiteSpace(testCase.GetCustomFieldValue<string>("Microsoft.VSTS.TCM.LocalDataSource", null)))
                return false;
            testCase.SetCustomFieldValue<string>("Microsoft.VSTS.TCM.LocalDataSource", "");
            return true;
        }

        /// <summary>
        /// Counts how many parsed steps the ignore filter removes: for example, 5 parsed with 3
        /// left gives 2. The parameter list step index comes from the filter. When ignored steps
        /// are not possible for these settings, it returns 0 with a null index.
        /// </summary>
        public static int GetIgnoredStepCount(ISyncSettings settings, bool isDataDrivenTest, IEnumerable<ITestAction> testCaseActions, out int? parameterListStepIndex)
        {
            if (!TestCaseSynchronizer.IsIgnoredStepsPossible(settings, isDataDrivenTest))
            {
                parameterListStepIndex = null;
                return 0;
            }

            var ts1 = RemoteTestCaseParser.ParseStepsFromActions(testCaseActions);
            return ts1.Length - TestCaseSynchronizer.FilterIgnoredSteps(settings, ts1, out parameterListStepIndex).Count();
        }
    }
}
