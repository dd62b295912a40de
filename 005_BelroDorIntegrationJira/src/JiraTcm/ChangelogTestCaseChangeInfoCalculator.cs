/*
 * Finds the revisions of an existing test case whose history comment carries a source-version
 * marker, reading the issue's changelog through the Jira REST API. GetUpdates turns each history
 * entry into a numbered update, and GetTestCaseChangeInfo scans those for the marker. It returns
 * the first marked change it meets, with the next marked one as PreviousChange.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BelroDor.Integration.Jira.RestApi;
using BelroDor.Integration.Jira.RestApi.Models;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Synchronization;

namespace BelroDor.Integration.Jira.JiraTcm;

public class ChangelogTestCaseChangeInfoCalculator
{
    private readonly ITestCaseSyncHashCalculator _testCaseSyncHashCalculator;

    public ChangelogTestCaseChangeInfoCalculator(ITestCaseSyncHashCalculator testCaseSyncHashCalculator)
    {
        _testCaseSyncHashCalculator = testCaseSyncHashCalculator;
    }

    public TestCaseChangeInfo GetTestCaseChangeInfo(TestCase testCase, IJiraApiConnection jiraApiConnection)
    {
        if (testCase.Identifier.IsNew)
            return null;

        // Only the run of letters, digits and commas after the marker is passed to the hash
        // calculator's Parse.
        var sourceHashEncodingRe = new Regex("BelroDor-Source-Version:(?<hash>[\\da-zA-Z,]+)");
        TestCaseChangeInfo result = null;
        TestCaseRevisions tcRevisions = GetTestCaseRevisions(testCase, jiraApiConnection);
        // The flag starts as true and is cleared by any later update that has no marker. So
        // LastChangedByBelroDor is true only when no other update came after that marked one.
        bool belroDorFlag = true;
        foreach (var update in tcRevisions.GetUpdatesReverse())
        {
            string comment = update.HistoryComment;
            if (comment != null)
            {
                var match = sourceHashEncodingRe.Match(comment);
                if (match.Success)
                {
                    ScenarioSyncHash sourceHash = _testCaseSyncHashCalculator.Parse(match.Groups["hash"].Value);
                    var change = new TestCaseChangeInfo
                    {
                        SourceHash = sourceHash,
                        LastChangedByBelroDor = belroDorFlag
                    };
                    // The second marked update ends the scan. Resetting the flag after the first
                    // means the second's flag reflects only updates between them. For example,
                    // unmarked, marked, marked gives a result flagged false and a previous change
                    // flagged true.
                    if (result != null)
                    {
                        result.PreviousChange = change;
                        break;
                    }
                    else
                    {
                        result = change;
                        belroDorFlag = true;
                        continue;
                    }
                }
            }
            belroDorFlag = false;
        }

        return result;
    }

    private TestCaseRevisions GetTestCaseRevisions(TestCase testCase, IJiraApiConnection jiraApiConnection)
    {
        return new TestCaseRevisions(testCase.Identifier, args => GetUpdates(args.TcId, args.top, args.skip, jiraApiConnection));
    }

    private System.Collections.Generic.List<TestCaseRevisions.TestCaseUpdate> GetUpdates(TestCaseIdentifier workItemId, int top, int skip, IJiraApiConnection jiraApiConnection)
    {
        // One request fetches the whole changelog; top and skip are applied locally.
        IssueBean issue = jiraApiConnection.ExecuteGet<IssueBean>("issue/" + workItemId.GetExistingIdAsString() + "?expand=changelog");

        var updates = new System.Collections.Generic.List<TestCaseRevisions.TestCaseUpdate>();

        // Histories are sorted by numeric id, with unparsable ids as 0, and numbered from StartAt
        // + 1. Only numbers from skip + 1 to skip + top are kept: StartAt 0, skip 10 and top 5
        // keep 11 to 15.
        int updateIndex = issue.Changelog.StartAt + 1;
        foreach (Changelog cl in issue.Changelog.Histories.OrderBy(cl => int.TryParse(cl.Id, out int i) ? i : 0))
        {
            // Without a metadata description the comment is "Link" when an item changes the Link
            // field, otherwise empty.
            var update = new TestCaseRevisions.TestCaseUpdate
            {
                HistoryComment = cl.HistoryMetadata?.Description ?? (cl.Items.Any(i => i.Field == "Link") ? "Link" : ""),
                UpdateId = updateIndex,
                SkipUntilThis = updateIndex
            };
            if (updateIndex > skip && updateIndex <= skip + top)
                updates.Add(update);
            updateIndex++;
        }

        return updates;
    }
}
