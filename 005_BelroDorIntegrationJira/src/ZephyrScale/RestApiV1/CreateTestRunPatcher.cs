/*
 * Runs right after a test run has been created, reads it back through the /rest/tests/1.0
 * endpoints and pushes the per-step statuses and comments, plus version and iteration, that the
 * creation request carried in its items. PatchTestRun fetches the run's id and project, the
 * project's result statuses and the run's items, then handles the items in index order. For each
 * item it reads its result, sends an update for its test scripts, reads the result again and
 * writes each requested step status and comment onto the script result with the same index.
 * GetTestRunItems accepts the item list either wrapped in an object or as a bare array.
 */
using BelroDor.Integration.RestApiServices;
using BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models;
using System.Linq;

namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV1
{
    public class CreateTestRunPatcher
    {
        /// <summary>
        /// createTestRun must be the request that created the run named by testRunKey, because its
        /// Items are looked up by each server item's Index.
        /// </summary>
        public static void PatchTestRun(IZephyrScaleApiV1Connection connection, TestRun createTestRun, string testRunKey)
        {
            var testRunResponse = connection.ExecuteGet<TestRunValue>("/rest/tests/1.0/testrun/" + testRunKey + "?fields=id,key,name,projectId");

            // Statuses belong to the project, so they are fetched once and reused for every step
            // below.
            var resultStatuses = connection.ExecuteGet<StatusValue[]>($"/rest/tests/1.0/project/{testRunResponse.ProjectId}/testresultstatus");

            var items = GetTestRunItems(connection, testRunResponse);
            // Sorting by Index makes the items get patched in the order of createTestRun.Items.
            var sortedItemsByOriginalOrder = items.OrderBy(i => i.Index);

            foreach (var patchItem in sortedItemsByOriginalOrder)
            {
                // Throws if a server Index falls outside createTestRun.Items; for example, Index 2
                // reads the third item that was sent.
                var originalItem = createTestRun.Items[patchItem.Index];

                var prePatchResults = connection.ExecuteGet<TestResultValue[]>(
                    $"/rest/tests/1.0/testrun/{testRunResponse.Id}/testresults?fields=id,testResultStatusId,testScriptResults(id,testResultStatusId,comment,index)&itemId={patchItem.Id}");

                // Throws when the item has no result; only the first result is used, and only for
                // its Id.
                var prePatchResult = prePatchResults.First();
                
                connection.ExecutePut($"/rest/tests/1.0/testresult/{prePatchResult.Id}/updatetestscripts");

                // The result is read again after the PUT, so the script result ids used below are
                // the ones that exist after that update.
                var postPatchResult =
                    connection.ExecuteGet<TestResultValue[]>(
                            $"/rest/tests/1.0/testrun/{testRunResponse.Id}/testresults?fields=id,testResultStatusId,testScriptResults(id,testResultStatusId,comment,index)&itemId={patchItem.Id}")
                        .First();

                foreach (var originalScriptResult in originalItem.ScriptResults)
                {
                    var postPatchTestScriptResult =
                        postPatchResult.TestScriptResults.FirstOrDefault(
                            sr => sr.Index == originalScriptResult.Index);

                    // Requested steps with no server script result of the same Index are skipped.
                    if (postPatchTestScriptResult == null)
                        continue;

                    // Underscores are removed from each key before a substring test, so a Status
                    // whose name is "Pass" needs a key containing "PASS" once underscores are
                    // gone. A null Status searches for "", which every key contains, so the first
                    // listed status is taken.
                    var statusValue = resultStatuses.FirstOrDefault(s => s.I18nKey.Replace("_", "").Contains(originalScriptResult.Status?.ToString().ToUpperInvariant() ?? ""));

                    if (statusValue == null)
                        continue;

                    // Both id fields carry the same status id, and the requested comment is sent
                    // along with them.
                    connection.ExecutePut(
                        $"/rest/tests/1.0/testscriptresult/{postPatchTestScriptResult.Id}",
                        new { testResultStatusId = statusValue.Id, comment = originalScriptResult.Comment, statusId = statusValue.Id }
                    );
                }

                // Version and iteration go through the atm 1.0 test result endpoint, keyed by run
                // key and test case key, and only when at least one of them is set.
                if (!string.IsNullOrEmpty(originalItem.Version) || !string.IsNullOrEmpty(originalItem.Iteration))
                {
                    connection.ExecutePut(
                        "/rest/atm/1.0/testrun/" + testRunResponse.Key + "/testcase/" + originalItem.TestCaseKey + "/testresult",
                        new { version = originalItem.Version, iteration = originalItem.Iteration }
                    );
                }
            }
        }

        /// <summary>
        /// If the wrapped form fails to deserialize, the bare array form is tried; if that also
        /// fails, the first JsonSerializationException is rethrown.
        /// </summary>
        private static TestRunItemsValue[] GetTestRunItems(IZephyrScaleApiV1Connection connection, TestRunValue testRun)
        {
            // try to get them with very limited fields
            try
            {
                return connection.ExecuteGet<GetTestRunItemsResult>($"/rest/tests/1.0/testrun/{testRun.Id}/testrunitems?fields=id,index").TestRunItems;
            }
            catch (Newtonsoft.Json.JsonSerializationException)
            {
                try
                {
                    return connection.ExecuteGet<TestRunItemsValue[]>($"/rest/tests/1.0/testrun/{testRun.Id}/testrunitems?fields=id,index");
                }
                catch (System.Exception)
                {
                }

                throw;
            }
        }
        /// <summary>
        /// A project result status: its Id is written back onto script results, and its I18nKey is
        /// matched against requested statuses.
        /// </summary>
        public class StatusValue
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string I18nKey { get; set; }
        }

        public class TestRunValue
        {
            public int Id { get; set; }
            public string Key { get; set; }
            public string Name { get; set; }
            public int ProjectId { get; set; }
        }

        public class GetTestRunItemsResult
        {
            public int Total { get; set; }
            public TestRunItemsValue[] TestRunItems { get; set; }
        }

        /// <summary>
        /// Index is the item's position in the creation request's Items.
        /// </summary>
        public class TestRunItemsValue
        {
            public int Id { get; set; }
            public int Index { get; set; }
        }

        private class TestResultValue
        {
            public TestScriptResultsValue[] TestScriptResults { get; set; }
            public int Id { get; set; }
        }

        private class TestScriptResultsValue
        {
            public int Id { get; set; }
            public int Index { get; set; }
            public int TestResultStatusId { get; set; }
            public string Comment { get; set; }
        }
    }
}
