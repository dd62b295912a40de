/*
 * Reads Behave JSON results through the Cucumber JSON base loader, with three changes: extra
 * Behave status strings in the outcome mapping, every embedding treated as base64 text, and
 * durations read as seconds. It is chosen only for the PythonBehaveJson format with a .json
 * extension.
 */
using System;
using BelroDor.IO;

namespace BelroDor.PublishTestResults.Loaders
{
    public class PythonBehaveJsonResultLoader : CucumberJsonBaseResultLoader
    {
        public override string ServiceDescription => "PythonBehaveJson: Behave (Python) JSON result";

        protected override string TestFrameworkIdentifier => "executor://behave/";

        public override bool CanProcess(TestResultLoaderProviderArgs args)
        {
            return
                args.TestResultConfiguration.IsResultFormat("PythonBehaveJson") &&
                ".json".Equals(Path.GetExtension(args.TestResultFilePath), StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// A null status counts as NotExecuted. Matching is on the lowercased status, so
        /// Untested_Pending gives Failed with the Pending message. Undefined and pending steps
        /// become failures with an explanatory message, and unmatched statuses go to the base
        /// mapping, which sets the message itself.
        /// </summary>
        protected override TestOutcome? GetOutcomeFromResult(string? result, out string? resultErrorMessage)
        {
            resultErrorMessage = null;
            if (result == null)
            {
                return TestOutcome.NotExecuted;
            }
            switch (result.ToLowerInvariant())
            {
                case "error":
                    return TestOutcome.Error;
                case "hook_error":
                case "cleanup_error":
                    return TestOutcome.Failed;
                case "untested_undefined":
                    resultErrorMessage = "Undefined: No matching step definition found for the step.";
                    return TestOutcome.Failed;
                case "pending_warn":
                case "untested_pending":
                    resultErrorMessage = "Pending: The step definition is not implemented.";
                    return TestOutcome.Failed;
                case "untested":
                    return TestOutcome.NotExecuted;
                default:
                    return base.GetOutcomeFromResult(result, out resultErrorMessage);
            }
        }

        /// <summary>
        /// Returns true for any data and MIME type, including null.
        /// </summary>
        protected override bool IsBase64TextEmbedding(string? data, string? mimeType)
        {
            return true;
        }

        /// <summary>
        /// Behave durations are seconds, so 0.25 becomes 250 ms; a missing duration stays null.
        /// </summary>
        protected override TimeSpan? GetDuration(double? duration)
        {
            if (!duration.HasValue)
            {
                return null;
            }

            return TimeSpan.FromSeconds(duration.Value);
        }
    }
}
