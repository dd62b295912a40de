/*
 * Wraps one Azure DevOps test case work item and tracks an IsDirty flag, so callers can push data
 * into it and save only when something changed. The title, state, path, tag, link, step, parameter
 * and automation setters compare new values with current ones and set IsDirty only on a
 * difference. Save writes through the work item tracking client and then clears the flag. The
 * constructor reads revision history once to find the last revisions whose comments carry a
 * source-hash marker; SetSourceHash compares against that, and Save writes the marker into its
 * comment. ParseSourceData runs the other way, turning stored title, steps, parameter rows and
 * links back into source data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using BelroDor.MTM.Interfaces;
using BelroDor.MTM.Interfaces.TfsIntegration;
using BelroDor.MTM.TfsIntegration.TypedWrappers;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.MTM.TfsIntegration
{
    public class TestCaseSynchronizer : ITestCaseSynchronizer
    {
        /// <summary>
        /// Marker written into the save comment and searched for in revision history;
        /// CalculateTestCaseChangeInfo's regex reads the hex digits and commas that follow it.
        /// </summary>
        private const string SourceVersionPrefix = "BelroDor-Source-Version:";
        private const string UnitTestTestType = "Unit Test";
        private const string AutomatedStatus = "Automated";
        private const string NotAutomatedStatus = "Not Automated";
        /// <summary>
        /// Reference name of the relation type used for any LinkData whose Type is null.
        /// </summary>
        private const string DefaultRelationType = "Microsoft.VSTS.Common.TestedBy-Reverse";
        private readonly ITagSynchronization tagSynchronization;
        private readonly WorkItemTrackingHttpClient workItemTrackingHttpClient;
        private readonly TestCase testCase;
        private readonly RelationTypes relationTypes;

        public bool IsNew { get; private set; }

        /// <summary>
        /// Save does nothing while this is false; new test cases start dirty, so the first Save
        /// writes them.
        /// </summary>
        public bool IsDirty { get; set; }

        public int Id
        {
            get
            {
                // A new item only gets a server ID once Save has succeeded and cleared IsNew.
                if (IsNew)
                    throw new BelroDorException("The ID of a new test case cannot be retrieved before saving it.");
                return testCase.Id.Value;
            }
        }

        public string Title
        {
            get { return testCase.Title; }
            set
            {
                // Comparing first keeps IsDirty false when a caller re-applies the same title, so
                // an unchanged test case is not resaved.
                if (testCase.Title != value)
                {
                    testCase.Title = value;
                    IsDirty = true;
                }
            }
        }

        public string State
        {
            get { return testCase.State; }
            set
            {
                if (testCase.State != value)
                {
                    testCase.State = value;
                    IsDirty = true;
                }
            }
        }

        public string AreaPath
        {
            get { return ToNormalizedPath(testCase.AreaPath); }
            set
            {
                var newValue = FromNormalizedPath(value);
                if (testCase.AreaPath != newValue)
                {
                    testCase.AreaPath = newValue;
                    IsDirty = true;
                }
            }
        }

        public string IterationPath
        {
            get { return ToNormalizedPath(testCase.IterationPath); }
            set
            {
                var newValue = FromNormalizedPath(value);
                if (testCase.IterationPath != newValue)
                {
                    testCase.IterationPath = newValue;
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// With TeamProject "Proj", "Proj\Area\Sub" becomes "\Area\Sub": the project prefix is cut,
        /// leading backslashes are trimmed and a single one is added back. The bare "Proj" becomes
        /// "\". Paths not starting with the project name are returned unchanged.
        /// </summary>
        private string ToNormalizedPath(string path)
        {
            var result = path;
            if (result.StartsWith(testCase.TeamProject))
            {
                result = "\\" + result.Substring(testCase.TeamProject.Length).TrimStart('\\');
            }
            return result;
        }

        /// <summary>
        /// Inverse of ToNormalizedPath: "\Area\Sub" becomes "Proj\Area\Sub", and "\" becomes "Proj"
        /// because the trailing backslash is trimmed. A value read from the getter and written back
        /// therefore compares equal in the setters and does not mark the item dirty.
        /// </summary>
        private string FromNormalizedPath(string value)
        {
            return (testCase.TeamProject + value).TrimEnd('\\');
        }

        /// <summary>
        /// Tags are stored as one semicolon-separated string; entries are trimmed and empty ones
        /// dropped, so "a; b;;" yields ["a", "b"].
        /// </summary>
        public string[] Tags => testCase.Tags.Split(';').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
        /// <summary>
        /// Uses ordinal, case-sensitive equality, while ClearAutomation compares ignoring case.
        /// </summary>
        public bool IsAutomated => TestCase.AutomationStatus.Equals(AutomatedStatus);

        public IDictionary<string, string>[] ParamValues => ConvertDataTableToListOfDictionaries(TestCase.LocalDataSource);

        public LinkData[] Links => testCase.Relations.Select(l => new LinkData
            {
                WorkItemId = l.WorkItemId, Type = l.TypeName
            }).ToArray();

        internal TestCase TestCase => testCase;

        /// <summary>
        /// Set by SetSourceHash; when not null, Save appends it after SourceVersionPrefix in the
        /// revision comment.
        /// </summary>
        private string _sourceHash;
        /// <summary>
        /// Computed once in the constructor, so it reflects the revision history at load time, not
        /// later saves.
        /// </summary>
        private readonly TestCaseChangeInfo testCaseChangeInfo;

        public TestCaseSynchronizer(TestCase testCase, bool isNew, ITagSynchronization tagSynchronization, WorkItemTrackingHttpClient workItemTrackingHttpClient, RelationTypes relationTypes)
        {
            this.testCase = testCase;
            this.tagSynchronization = tagSynchronization;
            this.workItemTrackingHttpClient = workItemTrackingHttpClient;
            this.relationTypes = relationTypes;
            // IsNew must be set before CalculateTestCaseChangeInfo runs, which returns null for
            // new items without reading revisions.
            IsNew = isNew;
            IsDirty = isNew;
            this.testCaseChangeInfo = CalculateTestCaseChangeInfo();
        }

        public void SetTags(string[] newTags)
        {
            var existingTags = Tags;
            // Merging is delegated to tagSynchronization; the stored string is rewritten only when
            // IsEquivalentTo reports a difference from the current tags.
            var mergedTags = tagSynchronization.MergeTags(existingTags, newTags);
            if (!mergedTags.IsEquivalentTo(existingTags))
            {
                testCase.Tags = string.Join(";", mergedTags);
                IsDirty = true;
            }
        }

        /// <summary>
        /// Links are matched by WorkItemId. A match with the same type (null meaning the default
        /// type) is taken off the to-add list. A match with a different type is removed and
        /// re-added with the new type. Existing links whose work item is absent from newLinks are
        /// left in place.
        /// </summary>
        public void SetLinks(LinkData[] newLinks)
        {
            var newLinkList = newLinks.ToList();

            var obsoleteLinks = new List<LinkData>();
            // Lazy, so the default relation type is looked up only when some link actually needs
            // it.
            var defaultRelationType = new Lazy<WorkItemRelationType>(() => relationTypes.GetRelationTypeByReferenceName(DefaultRelationType));

            var existingLinks = Links;
            if (existingLinks.Any())
            {
                foreach (var existingLink in existingLinks)
                {
                    var newLink = newLinkList.Find(l => l.WorkItemId == existingLink.WorkItemId);
                    if (newLink != null)
                    {
                        if ((newLink.Type ?? defaultRelationType.Value.Name) != existingLink.Type)
                            obsoleteLinks.Add(existingLink);
                        else
                            newLinkList.Remove(newLink);
                    }
                }
            }

            // Nothing to add or retype: return without marking the item dirty.
            if (!newLinkList.Any() && !obsoleteLinks.Any())
                return;

            IsDirty = true;

            foreach (var linkData in obsoleteLinks)
            {
                testCase.Relations.RemoveAll(r => r.WorkItemId == linkData.WorkItemId && r.TypeName == linkData.Type);
            }

            foreach (var linkData in newLinkList)
            {
                // An explicit Type is looked up by display name and the default by reference name;
                // a null result raises an exception listing the known names. Removals and links
                // added before the failing one stay applied to testCase, and IsDirty is already
                // set.
                var relationType = linkData.Type == null
                    ? defaultRelationType.Value
                    : relationTypes.GetRelationTypeByTypeName(linkData.Type);
                if (relationType == null)
                {
                    throw new BelroDorException("Unable to find relation type '" + linkData.Type + "'. Possible values: " +
                                                string.Join(", ", relationTypes.Items.Select(e => e.Name)));
                }
                testCase.Relations.Add(new ParsedWorkItemRelation(relationType.Name, linkData.WorkItemId, relationType.ReferenceName));
            }
        }

        public void Save() => Save(null);

        public void Save(string comment)
        {
            if (!IsDirty)
                return;

            // With comment "c" and hash "h" the result is "c<br/>", a newline, then the prefix
            // followed by "h". Either one alone is used as is, and with neither, null is passed.
            var fullComment = (string) null;
            if (_sourceHash != null)
                fullComment = SourceVersionPrefix + _sourceHash;

            if (comment != null)
                fullComment = fullComment != null ? comment + "<br/>" + Environment.NewLine + fullComment : comment;

            // Server errors arrive wrapped in AggregateException. A patch failure mentioning
            // "/rev" becomes TestCaseAlreadyUpdatedOnServerException, and other service errors
            // become a BelroDorException with the joined messages. On any exception IsNew and
            // IsDirty keep their values, so Save can be retried.
            try
            {
                testCase.Save(workItemTrackingHttpClient, fullComment);
            }
            catch (AggregateException ex) when (ex.InnerExceptions.Any(e =>
                e is TestPatchOperationFailedException && e.Message.Contains("/rev")))
            {
                throw new TestCaseAlreadyUpdatedOnServerException(ex);
            }
            catch (AggregateException ex) when (ex.InnerExceptions.Any(e =>
                e is VssServiceException))
            {
                var errors = string.Join(", ", ex.InnerExceptions.Select(e => e.Message));
                throw new BelroDorException(
                    $"The test case is invalid and cannot be saved. Please check if the sceanrio '{Title}' and the modified test case state contains valid Azure DevOps test case values. Errors: {errors}",
                    ex);
            }

            // Reached only after a successful save.
            IsNew = false;
            IsDirty = false;
        }

        public void SetActions(params TestStepData[] testSteps)
        {
            // Null counts as no steps, so every existing step is removed.
            testSteps = testSteps ?? new TestStepData[0];

            // Okay now move some stuff, try to be smart on how to modify as little test steps as possible   
            var newActions = new List<ITestAction>();
            if (!CalculateStepDiff(testSteps, newActions))
                return;

            // Rebuild the test steps and data
            testCase.TestBase.Actions.Clear();
            // Actions is refilled only from newActions, which holds steps only, so any non-step
            // action previously in the list is dropped.
            foreach (var action in newActions)
                testCase.TestBase.Actions.Add(action);
            testCase.FlushSteps();

            IsDirty = true;

            // Changed steps may add or drop parameters, so the data source columns are realigned
            // to the names now used.
            RefreshLocalDataSource();
        }

        /// <summary>
        /// Walks old and requested steps as two queues, filling newActions in requested order with
        /// reused, overwritten or new step objects, and returns whether anything differs. For
        /// example, old [A,B,C] and new [A,X,C] reuse A, overwrite B with X's text and reuse C. Old
        /// [A,B] and new [X,A,B] create X and then reuse A and B.
        /// </summary>
        private bool CalculateStepDiff(TestStepData[] testSteps, List<ITestAction> newActions)
        {
            // newActions is empty when SetActions calls this, so every existing step is kept in
            // the queue.
            var oldSteps = new Queue<ITestStep>(testCase.TestBase.Actions.OfType<ITestStep>()
                .Where(s => !newActions.Contains(s)));
            var newSteps = new Queue<Tuple<ParameterizedString, ParameterizedString>>(testSteps.Select(s =>
                new Tuple<ParameterizedString, ParameterizedString>(new ParameterizedString(s.HtmlTitle),
                    new ParameterizedString(s.HtmlExpectedResult))));
            
            var isModified = false;
            while (newSteps.Any())
            {
                if (!oldSteps.Any())
                {
                    var newStep = CreateTestStepFromData(newSteps.Dequeue());
                    newActions.Add(newStep);
                    isModified = true;
                }
                else if (AreEqual(oldSteps.Peek(), newSteps.Peek()))
                {
                    newActions.Add(oldSteps.Dequeue());
                    newSteps.Dequeue();
                }
                else if (newSteps.FirstOrDefault(ns => AreEqual(oldSteps.Peek(), ns)) != null)
                {
                    // Dequeues until the head is the first equal entry; ReferenceEquals works
                    // because FirstOrDefault returns tuple instances from this same queue.
                    while (!ReferenceEquals(newSteps.Peek(), newSteps.FirstOrDefault(ns => AreEqual(oldSteps.Peek(), ns))))
                    {
                        var newStep = CreateTestStepFromData(newSteps.Dequeue());
                        newActions.Add(newStep);
                    }
                    isModified = true;
                }
                else if (oldSteps.FirstOrDefault(os => AreEqual(os, newSteps.Peek())) != null)
                {
                    while (!ReferenceEquals(oldSteps.Peek(),
                        oldSteps.FirstOrDefault(os => AreEqual(os, newSteps.Peek()))))
                    {
                        // Steps dropped here are never added to newActions, so they vanish when
                        // Actions is rebuilt.
                        oldSteps.Dequeue(); // remove step
                    }

                    isModified = true;
                }
                else
                {
                    // Neither head occurs in the other queue: the old step object is kept and only
                    // its title and expected result are replaced.
                    var newData = newSteps.Dequeue();
                    var oldStep = oldSteps.Dequeue();
                    oldStep.Title = newData.Item1;
                    oldStep.ExpectedResult = newData.Item2;
                    newActions.Add(oldStep);
                    isModified = true;
                }
            }

            // Old steps left unconsumed mean steps were removed at the end.
            isModified = isModified || oldSteps.Any();
            return isModified;
        }

        private ITestStep CreateTestStepFromData(Tuple<ParameterizedString, ParameterizedString> stepData)
        {
            var testStep = testCase.TestBase.CreateTestStep();
            testStep.Title = stepData.Item1;
            testStep.ExpectedResult = stepData.Item2;
            testStep.Description = "";
            return testStep;
        }

        /// <summary>
        /// Names are collected from titles and expected results in step order and de-duplicated in
        /// first-appearance order; that order decides column order in RefreshLocalDataSource.
        /// </summary>
        public string[] GetParameterNames()
        {
            return testCase.TestBase.Actions.OfType<ITestStep>()
                .SelectMany(step => new[] {step.Title, step.ExpectedResult}).SelectMany(ps => ps.GetParameterNames()).Distinct()
                .ToArray();
        }

        /// <summary>
        /// Makes the columns exactly the parameter names, in order. For columns [b, c] and params
        /// [a, b], c is removed and a is added at ordinal 0, which pushes b to 1, so b needs no
        /// move. New columns are string-typed. This method never sets IsDirty or flushes; callers
        /// do that.
        /// </summary>
        private void RefreshLocalDataSource()
        {
            var paramNames = GetParameterNames();
            var columnNames = GetLocalDataSourceColumnNames();
            
            if (paramNames.SequenceEqual(columnNames)) 
                return;

            var dataTable = testCase.LocalDataSource;

            // Remove unnecessary columns
            foreach (var unnecessaryColumn in columnNames.Except(paramNames))
                dataTable.Columns.Remove(unnecessaryColumn);

            for (var ordinal = 0; ordinal < paramNames.Length; ordinal++)
            {
                if (columnNames.Contains(paramNames[ordinal]))
                {
                    var column = dataTable.Columns[paramNames[ordinal]];
                    if (column.Ordinal != ordinal)
                        column.SetOrdinal(ordinal);
                }
                else
                    dataTable.Columns.Add(paramNames[ordinal], typeof(string)).SetOrdinal(ordinal);
            }
        }

        /// <summary>
        /// Columns are realigned first, so values keyed by parameters no longer used in the steps
        /// are ignored. If the bindings XML equals the stored Parameters and the rows match in
        /// order, nothing changes. Otherwise all rows are rewritten.
        /// </summary>
        public void SetParameterValues(params IDictionary<string, string>[] paramValues)
        {
            RefreshLocalDataSource();

            paramValues = paramValues ?? new IDictionary<string, string>[0];

            var columnNames = GetLocalDataSourceColumnNames();
            var parameters = GetParameterBindings(columnNames);

            var newParamValues = paramValues
                .Select(pv => pv.Where(item => columnNames.Contains(item.Key))
                    .ToDictionary(item => item.Key, item => item.Value)).ToArray();
            var existingParamValues = ConvertDataTableToListOfDictionaries(testCase.LocalDataSource);
            if (parameters.Equals(testCase.Parameters) && newParamValues.SequenceEqual(existingParamValues, DictionaryEquivalenceComparer<string, string>.Instance))
                return;

            // Clearing removes the rows but keeps the columns just aligned.
            testCase.LocalDataSource.Clear();
            foreach (var paramValue in paramValues)
            {
                var values = columnNames.Select(columnName =>
                {
                    // A missing key becomes an empty string, so each row has one value per column
                    // in column order, and extra keys are ignored.
                    return paramValue.TryGetValue(columnName, out var value) ? value : "";
                }).ToArray();
                testCase.LocalDataSource.Rows.Add(values);
            }
            testCase.FlushLocalDataSource();
            testCase.Parameters = parameters;
            IsDirty = true;
        }

        private string[] GetLocalDataSourceColumnNames()
        {
            return testCase.LocalDataSource.Columns.OfType<DataColumn>().Select(dc => dc.ColumnName).ToArray();
        }

        /// <summary>
        /// Produces an indented fragment such as &lt;parameters&gt;&lt;param name="a"
        /// bind="default" /&gt;&lt;/parameters&gt; with no XML declaration. It is compared as a
        /// plain string with testCase.Parameters, so its formatting affects whether
        /// SetParameterValues sees a change.
        /// </summary>
        private string GetParameterBindings(string[] columnNames)
        {
            var settings = new XmlWriterSettings
            {
                Indent = true,
                Encoding = Encoding.UTF8,
                OmitXmlDeclaration = true,
                ConformanceLevel = ConformanceLevel.Fragment
            };

            var sb = new StringBuilder();
            using (var writer = XmlWriter.Create(sb, settings))
            {
                writer.WriteStartElement("parameters");
                foreach (var param in columnNames)
                {
                    writer.WriteStartElement("param");
                    writer.WriteAttributeString("name", param);
                    writer.WriteAttributeString("bind", "default");
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.Flush();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Each row becomes a dictionary from column name to the cell's ToString value; DataTable
        /// column names are unique, so ToDictionary cannot collide.
        /// </summary>
        private static IDictionary<string, string>[] ConvertDataTableToListOfDictionaries(DataTable dataTable)
        {
            return dataTable.Rows.OfType<DataRow>().Select(row =>
                    dataTable.Columns.OfType<DataColumn>().Select(c => new
                    {
                        ColumnName = c.ColumnName,
                        Value = row[c.Ordinal].ToString()
                    }).ToDictionary(r => r.ColumnName, r => r.Value))
                .ToArray();
        }

        public void SetUnitTestImplementation(string fullTestMethodName, string assemblyFileName)
        {
            // The ID comes only from the method name, so the same name always yields the same ID.
            var testMethodId = GenerateTestMethodId(fullTestMethodName);
            testCase.AutomatedTestName = fullTestMethodName;
            testCase.AutomatedStorage = assemblyFileName;
            testCase.AutomatedTestType = UnitTestTestType;
            testCase.AutomatedTestId = testMethodId.ToString("D");
            testCase.AutomationStatus = AutomatedStatus;

            // |= keeps an earlier dirty state and adds whatever change testCase itself records.
            IsDirty |= testCase.IsDirty;
        }

        public void ClearAutomation()
        {
            // Acts only when the status is Automated, ignoring case; otherwise nothing changes and
            // IsDirty is untouched.
            if (testCase.AutomationStatus.Equals(AutomatedStatus, StringComparison.InvariantCultureIgnoreCase))
            {
                testCase.AutomatedTestName = "";
                testCase.AutomatedStorage = "";
                testCase.AutomatedTestType = "";
                testCase.AutomatedTestId = "";
                testCase.AutomationStatus = NotAutomatedStatus;

                IsDirty |= testCase.IsDirty;
            }
        }

        public TestCaseSourceData ParseSourceData(IKeywordParser keywordParser)
        {
            var testCaseSourceData = new TestCaseSourceData()
            {
                Tags = Tags,
                ParamValues = ConvertDataTableToListOfDictionaries(testCase.LocalDataSource),
                Links = Links
            };

            testCaseSourceData.Title =
                TestCaseParser.ParseTitle(Title, testCaseSourceData.ParamValues.Any(), keywordParser);
            var testSteps = testCase.TestBase.Actions.OfType<ITestStep>().Select(ts => new TestStepData
            {
                HtmlTitle = ts.Title.ToString(),
                HtmlExpectedResult = ts.ExpectedResult.ToString()
            }).ToArray();
            // A stored action that is not a step cannot be represented as source data, so the
            // result is flagged invalid but still parsed.
            if (testSteps.Length != testCase.TestBase.Actions.Count)
                testCaseSourceData.IsValid = false;

            // ParseStep may return several entries per stored step; null entries are skipped
            // before prefix handling.
            testCaseSourceData.TestSteps.AddRange(testSteps
                .SelectMany(ts => TestCaseParser.ParseStep(ts, keywordParser))
                .Where(s => s != null)
                .Select(s => ParseStepPrefix(s, keywordParser)));

            return testCaseSourceData;
        }

        /// <summary>
        /// Background steps are stored with the Background keyword as a prefix ("Background: Given
        /// ..."), which is no step keyword: the prefix is taken off, so they read back as written.
        /// </summary>
        private static TestStepSourceData ParseStepPrefix(TestStepSourceData step, IKeywordParser keywordParser)
        {
            var separatorIndex = step.Text.IndexOf(": ", StringComparison.Ordinal);
            // Only steps the parser found no keyword for are retried, using the text after the
            // first ": ". For "Background: Given x", Prefix becomes "Background: " and the keyword
            // is parsed from "Given x". If that also fails, the step is returned unchanged.
            if (step.Keyword != null || separatorIndex < 0)
                return step;
            var keyword = keywordParser.ParseStepKeyword(step.Text.Substring(separatorIndex + 2), out var text);
            if (keyword == null)
                return step;
            step.Prefix = step.Text.Substring(0, separatorIndex + 2);
            step.Keyword = keyword;
            step.Text = text;
            step.IsValid = true;
            return step;
        }

        public TestCaseChangeInfo GetLastChangeInfo()
        {
            return testCaseChangeInfo;
        }

        /// <summary>
        /// Walks revisions from newest to oldest, looking for comments with the source marker. The
        /// first match becomes the result and the second becomes its PreviousChange, and the walk
        /// then stops. LastChangedByBelroDor is true when the match sits directly below the
        /// reference revision. With Revision 7 and markers at 7 and 5, the first is flagged true (7
        /// == 8-1) and the second false (5 != 7-1).
        /// </summary>
        private TestCaseChangeInfo CalculateTestCaseChangeInfo()
        {
            if (IsNew) 
                return null;

            var commentRegex = new Regex(SourceVersionPrefix+"(?<hash>[\\da-fA-F,]+)");

            TestCaseChangeInfo result = null;
            // Starting one above the current revision makes the loop begin at the current revision
            // itself.
            var checkedHistoryVersion = TestCase.Revision.Value + 1;
            var lastModifyingHistoryVersionBySyncTool = checkedHistoryVersion;
            var testCaseRevisions = testCase.GetRevisions(workItemTrackingHttpClient);
            for (int historyVersion = checkedHistoryVersion - 1; historyVersion >= 1; historyVersion--)
            {
                var revision = testCaseRevisions.GetRevision(historyVersion);
                var historyComment = revision.HistoryComment;
                if (historyComment == null)
                    continue;
                var commentMatch = commentRegex.Match(historyComment);
                if (!commentMatch.Success)
                    continue;

                var hash = commentMatch.Groups["hash"].Value;
                var changeInfo = new TestCaseChangeInfo
                {
                    LastChangedAt = revision.ChangedDate,
                    SourceHash = hash,
                    LastChangedByBelroDor = historyVersion == lastModifyingHistoryVersionBySyncTool - 1
                };

                if (result == null)
                {
                    result = changeInfo;
                    lastModifyingHistoryVersionBySyncTool = historyVersion;
                }
                else
                {
                    result.PreviousChange = changeInfo;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Compares the rendered text of title and expected result with ordinal string equality.
        /// </summary>
        internal static bool AreEqual(ITestStep s1, Tuple<ParameterizedString, ParameterizedString> s2)
        {
            return s1.Title.ToString().Equals(s2.Item1.ToString()) && s1.ExpectedResult.ToString().Equals(s2.Item2.ToString());
        }

        public void SetSourceHash(string localHash)
        {
            _sourceHash = localHash;
            // The hash is always kept for the next Save. The item is marked dirty only if no
            // earlier marker was found or the last recorded hash differs, so an otherwise
            // unchanged test case with the same hash is not resaved.
            if (testCaseChangeInfo == null || testCaseChangeInfo.SourceHash != localHash)
                IsDirty = true;
        }

        /// <summary>
        /// The GUID is made from the first 16 of the 20 SHA-1 bytes computed over the UTF-16LE
        /// encoding of the name.
        /// </summary>
        private static Guid GenerateTestMethodId(string fullTestMethodName)
        {
            var sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
            var testMethodId = new byte[16];
            Array.Copy(sha1.ComputeHash(Encoding.Unicode.GetBytes(fullTestMethodName)), testMethodId, testMethodId.Length);
            return new Guid(testMethodId);
        }
    }
}
