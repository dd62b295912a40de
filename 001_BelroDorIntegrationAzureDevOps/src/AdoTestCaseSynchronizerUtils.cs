/*
 * Keeps an Azure DevOps test case's steps and parameter data in line with incoming step and row
 * data. When steps are set, leading steps whose titles carry an ignored prefix are kept first, and
 * the remaining steps are merged by a queue-based diff. The diff keeps, edits, inserts or drops
 * steps, and the resulting action list replaces the old one. The steps are then written as XML to
 * the Steps field, and the local data source columns are rebuilt from the parameter names now used
 * in the steps. Setting parameter values depends on those columns, because values are stored only
 * for column names.
 */
using Microsoft.TeamFoundation.TestManagement.WebApi;
using System;
using System.Collections.Generic;
using BelroDor.Integration.TestCaseManagement;
using System.Linq;
using BelroDor.Integration.AzureDevOps.RestApi;
using BelroDor.Analyzing;
using BelroDor.Synchronization;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps
{
    internal static class AdoTestCaseSynchronizerUtils
    {
        /// <summary>
        /// Returns false and changes nothing when the diff finds no difference. A null array is
        /// treated as empty, so every non-ignored step then counts as removed.
        /// </summary>
        internal static bool SetTestSteps(AdoManagedWorkItem testCase, TestStepData[] testSteps, BelroDorSettings settings)
        {
            if (testSteps == null)
                testSteps = Array.Empty<TestStepData>();

            var newActions = new List<ITestAction>();
            // Ignored leading steps go into newActions first, so they stay at the top and are left
            // out of the diff's old-step queue.
            HandleLeadingIgnoredSteps(testCase, newActions, settings);

            if (!CalculateStepDiffFromActions(testCase, testSteps, newActions))
                return false;

            // The action list is replaced as a whole, so the order of newActions becomes the final
            // step order.
            testCase.TestBase.Actions.Clear();
            foreach (var action in newActions)
                testCase.TestBase.Actions.Add(action);

            FlushTestCaseSteps(testCase);

            // Runs after the actions are replaced, because the column names are read from the
            // current steps.
            RefreshLocalDataSource(testCase);

            return true;
        }

        /// <summary>
        /// Walks both queues and returns whether anything changed. Example: old [A,B,C], new
        /// [A,X,B]. A matches and is kept. B does not match X, but B occurs later in the new queue,
        /// so X is inserted. B then matches and is kept. C is left over, so the result is true and
        /// the actions are [A,X,B].
        /// </summary>
        private static bool CalculateStepDiffFromActions(AdoManagedWorkItem testCase, TestStepData[] testSteps, List<ITestAction> newActions)
        {
            // Steps already kept as ignored leading steps are excluded here, so they cannot be
            // matched or dropped a second time.
            var oldSteps = new Queue<ITestStep>(testCase.TestBase.Actions.OfType<ITestStep>().Where(s => !newActions.Contains(s)));
            var newSteps = new Queue<Tuple<ParameterizedString, ParameterizedString>>(
                testSteps.Select(s => new Tuple<ParameterizedString, ParameterizedString>(ToParameterizedString(s.HtmlTitle), ToParameterizedString(s.HtmlExpectedResult)))
                );

            bool any = false;

            while (newSteps.Any())
            {
                if (!oldSteps.Any())
                {
                    var newStep = CreateTestStep(newSteps.Dequeue());
                    newActions.Add(newStep);
                    any = true;
                    continue;
                }

                // A matching old step is reused as is, so its object and Id are kept.
                if (ApplyEquality(oldSteps.Peek(), newSteps.Peek()))
                {
                    newActions.Add(oldSteps.Dequeue());
                    newSteps.Dequeue();
                    continue;
                }

                // The old head appears later in the new queue, so the new steps before it are
                // inserted. ReferenceEquals works because FirstOrDefault returns the same tuple
                // instance held in the queue. The match itself is consumed on the next pass.
                var nextNewStepWithSameContent = newSteps.FirstOrDefault(ns => ApplyEquality(oldSteps.Peek(), ns));
                if (nextNewStepWithSameContent != default)
                {
                    while (!ReferenceEquals(newSteps.Peek(), nextNewStepWithSameContent))
                    {
                        var step = CreateTestStep(newSteps.Dequeue());
                        newActions.Add(step);
                    }

                    any = true;
                    continue;
                }

                // The new head matches a later old step, so the old steps before it are dropped.
                // Example: old [A,B], new [B] drops A, and B then matches.
                var nextOldStepWithSameTitle = oldSteps.FirstOrDefault(os => ApplyEquality(os, newSteps.Peek()));
                if (nextOldStepWithSameTitle != null)
                {
                    while (!ReferenceEquals(oldSteps.Peek(), nextOldStepWithSameTitle))
                        oldSteps.Dequeue();

                    any = true;
                    continue;
                }

                // Neither head occurs in the other queue, so the old step is rewritten with the
                // new text and keeps its identity.
                var ns = newSteps.Dequeue();
                var os = oldSteps.Dequeue();

                os.Title = ns.Item1;
                os.ExpectedResult = ns.Item2;

                newActions.Add(os);
                any = true;
                continue;
            }

            // Old steps still queued were never added to newActions, so they are deletions and
            // count as a change.
            any = any || oldSteps.Any();

            return any;

            // New steps get an empty description and take their title and expected result from the
            // tuple.
            ITestStep CreateTestStep(Tuple<ParameterizedString, ParameterizedString> parameterizedTestStep)
            {
                var step = testCase.TestBase.CreateTestStep();
                step.Title = parameterizedTestStep.Item1;
                step.ExpectedResult = parameterizedTestStep.Item2;
                step.Description = "";
                return step;
            }
        }

        /// <summary>
        /// The step XML is stored only through FieldTracker. Changing TestBase.Actions alone does
        /// not update this field.
        /// </summary>
        internal static void FlushTestCaseSteps(AdoManagedWorkItem testCase)
        {
            var xmlSteps = testCase.TestBase.GenerateXmlFromActions();
            testCase.FieldTracker.Set<string>("Microsoft.VSTS.TCM.Steps", xmlSteps);
        }

        /// <summary>
        /// Runs only when step ignoring is enabled. Leading steps are matched against the
        /// configured prefixes by their HTML title.
        /// </summary>
        private static void HandleLeadingIgnoredSteps(AdoManagedWorkItem testCase, List<ITestAction> newActions, BelroDorSettings settings)
        {
            if (ManagedWorkItemSynchronizer.IsIgnoreTestCaseStepsEnabled(settings))
            {
                var prefixes = settings.Configuration.Customizations.IgnoreTestCaseSteps.IgnoredPrefixes;
                newActions.AddRange(
                    AdoTestCaseParser.GetLeadingPrefixedTestSteps<ITestStep>(ts => ts.Title.ToHtmlString(), testCase.TestBase.Actions.OfType<ITestStep>(), prefixes)
                );
            }
        }

        /// <summary>
        /// Names are distinct, in order of first use: for each step, the title first, then the
        /// expected result.
        /// </summary>
        public static string[] GetParameterNames(AdoManagedWorkItem testCase)
        {
            return testCase.TestBase.Actions.OfType<ITestStep>()
                .SelectMany(step => new[] { step.Title, step.ExpectedResult })
                .SelectMany(ps => ps.GetParameterNames())
                .Distinct()
                .ToArray();
        }

        private static string[] GetLocalDataSourceColumnNames(AdoManagedWorkItem testCase)
        {
            return testCase.LocalDataSource.Columns.OfType<System.Data.DataColumn>().Select(dc => dc.ColumnName).ToArray();
        }

        /// <summary>
        /// Makes the table's columns equal the parameter names in the same order. Example: columns
        /// [b,old] and parameters [a,b]. Removing old gives [b]. a is added at ordinal 0, which
        /// gives [a,b], and b is already at ordinal 1.
        /// </summary>
        private static void RefreshLocalDataSource(AdoManagedWorkItem testCase)
        {
            var actualParamNames = AdoTestCaseSynchronizerUtils.GetParameterNames(testCase);

            var localDataSourceColumnNames = GetLocalDataSourceColumnNames(testCase);
            if (actualParamNames.SequenceEqual(localDataSourceColumnNames))
                return;

            var localDataSource = testCase.LocalDataSource;
            foreach (var columnName in localDataSourceColumnNames.Except(actualParamNames))
                localDataSource.Columns.Remove(columnName);

            for (int i = 0; i < actualParamNames.Length; i++)
            {
                // Membership is checked against the column names read before removal. This holds
                // because removed names are never among the parameter names.
                if (localDataSourceColumnNames.Contains(actualParamNames[i]))
                {
                    var col = localDataSource.Columns[actualParamNames[i]];
                    if (col.Ordinal != i)
                        col.SetOrdinal(i);
                }
                else
                {
                    var col = localDataSource.Columns.Add(actualParamNames[i], typeof(string));
                    col.SetOrdinal(i);
                }
            }
        }

        /// <summary>
        /// Emits one param element per column, bound to default. The text is compared with
        /// testCase.Parameters in SetParameterValues, so any change to the formatting makes every
        /// test case look changed.
        /// </summary>
        internal static string GetParameterBindings(string[] columnNames)
        {
            var xmlWriterSettings = new System.Xml.XmlWriterSettings()
            {
                Indent = true,
                Encoding = System.Text.Encoding.UTF8,
                OmitXmlDeclaration = true,
                ConformanceLevel = System.Xml.ConformanceLevel.Fragment,
            };

            var sb = new System.Text.StringBuilder();
            using (var writer = System.Xml.XmlWriter.Create(sb, xmlWriterSettings))
            {
                writer.WriteStartElement("parameters");

                foreach (var columnName in columnNames)
                {
                    writer.WriteStartElement("param");
                    writer.WriteAttributeString("name", columnName);
                    writer.WriteAttributeString("bind", "default");
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.Flush();

                return sb.ToString();
            }
        }

        /// <summary>
        /// Gives one dictionary per row, keyed by column name. Values go through ToString, so a
        /// DBNull cell becomes an empty string.
        /// </summary>
        private static IDictionary<string, string>[] ConvertDataTableToListOfDictionaries(System.Data.DataTable dataTable)
        {
            var dictionaries = dataTable.Rows.OfType<System.Data.DataRow>()
                .Select(row =>
            {
                var results = dataTable.Columns.OfType<System.Data.DataColumn>().Select(c => new
                {
                    ColumnName = c.ColumnName,
                    Value = row[c.Ordinal].ToString()
                }).ToDictionary(r => r.ColumnName, r => r.Value);

                return results;
            }).ToArray();

            return dictionaries;
        }

        /// <summary>
        /// Commits pending row changes on the whole DataSet before writing. Writing the schema
        /// keeps the columns in the XML even when there are no rows.
        /// </summary>
        private static string GetLocalDataSourceXml(System.Data.DataTable localDataSource)
        {
            var xmlWriterSettings = new System.Xml.XmlWriterSettings()
            {
                Indent = true,
            };

            var sb = new System.Text.StringBuilder();
            using (var writer = System.Xml.XmlWriter.Create(sb, xmlWriterSettings))
            {
                localDataSource.DataSet.AcceptChanges();
                localDataSource.DataSet.WriteXml(writer, System.Data.XmlWriteMode.WriteSchema);
            }

            string localDataSourceXml = sb.ToString();
            return localDataSourceXml;
        }

        private static void FlushLocalDataSource(AdoManagedWorkItem testCase)
        {
            string localDataSourceXml = GetLocalDataSourceXml(testCase.LocalDataSource);
            testCase.FieldTracker.Set<string>("Microsoft.VSTS.TCM.LocalDataSource", localDataSourceXml);
        }

        /// <summary>
        /// Returns false when both the bindings text and every row's values match what is stored.
        /// For the comparison, names without a column are ignored, and the first value wins for a
        /// repeated name.
        /// </summary>
        internal static bool SetParameterValues(AdoManagedWorkItem testCase, TestCaseDataRow[] paramValues)
        {
            RefreshLocalDataSource(testCase);

            var paramValues2 = EscapeParamValues(paramValues);

            var columnNames = GetLocalDataSourceColumnNames(testCase);
            var bindings = GetParameterBindings(columnNames);

            var newValues = paramValues2.Select<TestCaseDataRow, Dictionary<string, string>>(
                pv => pv.Where(item => columnNames.Contains(item.ParameterName))
                    .GroupBy(item => item.ParameterName)
                    .Select(group => group.First())
                    .ToDictionary(item => item.ParameterName, item => item.Value)).ToArray();

            var oldValues = ConvertDataTableToListOfDictionaries(testCase.LocalDataSource);

            if (bindings.Equals(testCase.Parameters) && newValues.SequenceEqual(oldValues, DictionaryEquivalenceComparer<string, string>.Instance))
                return false;

            // Clear removes the rows but keeps the columns set by RefreshLocalDataSource.
            testCase.LocalDataSource.Clear();
            foreach (var paramValue in paramValues2)
            {
                // Each row is laid out in column order. A missing value becomes an empty string,
                // and values for unknown names are dropped.
                var vals = columnNames.Select(columnName =>
                         paramValue.TryGetValue(columnName, out string value)
                            ? value
                            : "")
                 .ToArray();

                testCase.LocalDataSource.Rows.Add(vals);
            }

            FlushLocalDataSource(testCase);

            // Parameters is set only on the change path, so it stays in step with the flushed data
            // source.
            testCase.Parameters = bindings;
            return true;
        }

        /// <summary>
        /// Null or empty input gives an empty array. Only the first row is checked: if all its
        /// names already equal their escaped form, every row is returned as is. Otherwise every
        /// name in every row is escaped.
        /// </summary>
        private static TestCaseDataRow[] EscapeParamValues(TestCaseDataRow[] paramValues)
        {
            if (paramValues == null || !paramValues.Any())
                return Array.Empty<TestCaseDataRow>();

            bool isEscapingRequired = paramValues[0].All(p => p.ParameterName == AdoTestCaseStepEscaping.EscapeParameterName(p.ParameterName));
            if (isEscapingRequired)
                return paramValues;

            return paramValues.Select(pv => new TestCaseDataRow(
                    pv.Select(p => new TestCaseDataRowValue(AdoTestCaseStepEscaping.EscapeParameterName(p.ParameterName), p.Value))
                )).ToArray();
        }

        /// <summary>
        /// Values come from the in-memory table, in column order, with DBNull read as an empty
        /// string.
        /// </summary>
        public static TestCaseDataRow[] GetParameterValues(AdoManagedWorkItem testCase)
        {
            var localDataSource = testCase.LocalDataSource;

            var dictionaries = ConvertDataTableToListOfDictionaries(localDataSource);

            return dictionaries.Select(pv => new TestCaseDataRow(
                pv.Select(p => new TestCaseDataRowValue(p.Key, p.Value)))
            ).ToArray();
        }

        /// <summary>
        /// Works on the raw custom field. Returns false if it is already empty or whitespace, and
        /// otherwise blanks it.
        /// </summary>
        public static bool ClearParameterValues(ManagedWorkItem testCase)
        {
            var localDataSourceXml = testCase.GetCustomFieldValue<string>("Microsoft.VSTS.TCM.LocalDataSource", null);
            if (string.IsNullOrWhiteSpace(localDataSourceXml))
                return false;

            testCase.SetCustomFieldValue<string>("Microsoft.VSTS.TCM.LocalDataSource", "");
            return true;
        }

        /// <summary>
        /// The count is all parsed steps minus those left after filtering. When ignoring is not
        /// possible, the result is 0 and the index is null.
        /// </summary>
        public static int GetIgnoredStepCount(IBelroDorSettings settings, bool isDataDrivenTest, IEnumerable<ITestAction> testCaseActions, out int? parameterListStepIndex)
        {
            if (!ManagedWorkItemSynchronizer.IsIgnoredStepsPossible(settings, isDataDrivenTest))
            {
                parameterListStepIndex = null;
                return 0;
            }

            var allSteps = ParseStepsFromActions(testCaseActions);
            var realSteps = ManagedWorkItemSynchronizer.FilterIgnoredSteps(settings, allSteps, out parameterListStepIndex);
            return allSteps.Length - realSteps.Count();
        }

        /// <summary>
        /// The private formatted-text field is overwritten through reflection with the HTML, with
        /// CRLF turned into LF. If that field does not exist, the object stays as constructed.
        /// </summary>
        public static ParameterizedString ToParameterizedString(BelroDor.Utils.HtmlString htmlString)
        {
            var parameterizedString = new ParameterizedString(htmlString.Value);

            var fieldInfo = typeof(ParameterizedString).GetField("m_flowDocumentFormattedString", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (fieldInfo != null)
            {
                fieldInfo.SetValue(parameterizedString, htmlString.Value.Replace("\r\n", "\n"));
            }

            return parameterizedString;
        }

        /// <summary>
        /// allStepsCount counts every action, while the returned array holds only ITestStep items,
        /// so the count can be larger than the array.
        /// </summary>
        public static TestStepData[] GetTestStepsFromActions(AdoManagedWorkItem testCase, out int allStepsCount)
        {
            allStepsCount = testCase.TestBase.Actions.Count;
            return ParseStepsFromActions(testCase.TestBase.Actions);
        }

        internal static TestStepData[] ParseStepsFromActions(IEnumerable<ITestAction> testCaseActions)
        {
            return testCaseActions.OfType<ITestStep>()
                .Select(ts => new TestStepData
                {
                    StepId = ts.Id,
                    HtmlTitle = ts.Title.ToHtmlString(),
                    HtmlExpectedResult = ts.ExpectedResult.ToHtmlString(),
                }).ToArray();
        }

        /// <summary>
        /// Both the title and the expected result must be equal as ordinal, case-sensitive strings
        /// of their ToString forms.
        /// </summary>
        internal static bool ApplyEquality(ITestStep s1, Tuple<ParameterizedString, ParameterizedString> s2)
        {
            return s1.Title.ToString().Equals(s2.Item1.ToString()) &&
                s1.ExpectedResult.ToString().Equals(s2.Item2.ToString());
        }
    }
}
