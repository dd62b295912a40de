/*
 * Validates the license before synchronization runs and stores it on the context only on the
 * success path. Perform reads the license file, falling back to a no-license record that never
 * expires, prints a summary, then rejects a license for another product. It checks expiry for
 * types at or above LimitedFree, and refuses pull synchronization and each listed customization
 * when the type is below Trial. Each rejection tracks an event, traces an error and returns
 * FailedAndQuit, so context.License is never assigned here when a check fails.
 */
using System;
using BelroDor.AzureDevOps.Licensing;
using BelroDor.AzureDevOps.Synchronizer.EventTracking;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks
{
    public class CheckLicenseTask : IBelroDorTask
    {
        /// <summary>
        /// Appended to the free-mode start message written by PrintLicense.
        /// </summary>
        public const string CHECK_PLANS_SENTENCE = "Please check plans at http://links.example/plans or contact support@vendor.example.";

        /// <summary>
        /// Level 0 is set directly because this class implements IBelroDorTask itself instead of
        /// deriving from BelroDorTaskBase with a level attribute.
        /// </summary>
        public int Level => 0;

        /// <summary>
        /// Reports the concrete type name, e.g. "CheckLicenseTask".
        /// </summary>
        public override string ToString() => GetType().Name;

        public TaskResult Perform(SynchronizationContext context)
        {
            // A null from the reader becomes a NoLicense record for this product with
            // ExpirationDate at DateTime.MaxValue, so the product check below passes and the run
            // continues into the type-based checks. allowPublicKeyOverride is passed as false.
            var license = LicenseReader.ReadLicenseFromFile(context.Settings.LicenseFilePath, allowPublicKeyOverride: false) ?? new LicenseInfo { LicenseType = LicenseType.NoLicense, LicenseProduct = LicenseProduct.BelroDorForAzureDevOps, ExpirationDate = DateTime.MaxValue };

            // Printed before any check, so the user sees which license was read even when it is
            // then rejected.
            PrintLicense(license, context);

            // Checked first: a license for another product fails regardless of its type or expiry.
            if (license.LicenseProduct != LicenseProduct.BelroDorForAzureDevOps)
            {
                context.Tracer.TraceTaskDoneMessage(this, "The license is not valid for this product!", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }

            // Only types ordered at or above LimitedFree in the enum get an expiry check and a
            // usage event; lower types skip both.
            if (license.LicenseType >= LicenseType.LimitedFree)
            {
                if (!CheckLicenseExpiration(license, context))
                    return TaskResult.FailedAndQuit;

                // Recorded only after the expiry check lets the run continue, which includes the
                // five-day window after expiry.
                EventTracker.TrackLicUsage(license.LicenseType, license.Id);
            }

            // Pull (two-way) synchronization needs a type ordered at or above Trial.
            if (context.SyncAction == SyncAction.Pull && license.LicenseType < LicenseType.Trial)
            {
                EventTracker.TrackBackSyncLimit(license.LicenseType);
                context.Tracer.TraceTaskDoneMessage(this, "Your license type does not allow two-way synchronization.", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }

            // Each customization check below follows the same pattern: if it is enabled in
            // configuration and the type is below Trial, a limit event with its own key is tracked
            // and the run quits. They run in order, so only the first disallowed customization is
            // reported.
            if (context.Settings.Configuration.Customizations.BranchTag.Enabled && license.LicenseType < LicenseType.Trial)
            {
                EventTracker.TrackCustomizationLimit("branchtag-limit", license.LicenseType);
                context.Tracer.TraceTaskDoneMessage(this, "Your license type does not allow branch-tag support.", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }

            if (context.Settings.Configuration.Customizations.FieldDefaults.Enabled && license.LicenseType < LicenseType.Trial)
            {
                EventTracker.TrackCustomizationLimit("fielddefaults-limit", license.LicenseType);
                context.Tracer.TraceTaskDoneMessage(this, "Your license type does not allow field-default support.", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }

            if (context.Settings.Configuration.Customizations.IgnoreTestCaseSteps.Enabled && license.LicenseType < LicenseType.Trial)
            {
                EventTracker.TrackCustomizationLimit("ignoresteps-limit", license.LicenseType);
                context.Tracer.TraceTaskDoneMessage(this, "Your license type does not allow test case step ignore support.", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }

            if (context.Settings.Configuration.Customizations.CustomFieldUpdates.Enabled && license.LicenseType < LicenseType.Trial)
            {
                EventTracker.TrackCustomizationLimit("customfiledupd-limit", license.LicenseType);
                context.Tracer.TraceTaskDoneMessage(this, "Your license type does not allow custom field update support.", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }

            if (context.Settings.Configuration.Customizations.MultiSuitePublishTestResults.Enabled && license.LicenseType < LicenseType.Trial)
            {
                EventTracker.TrackCustomizationLimit("multisuitepub-limit", license.LicenseType);
                context.Tracer.TraceTaskDoneMessage(this, "Your license type does not allow publishing to multiple test suites.", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }
            if (context.Settings.Configuration.Customizations.TagTextMapTransformation.Enabled && license.LicenseType < LicenseType.Trial)
            {
                EventTracker.TrackCustomizationLimit("tagtextmap-limit", license.LicenseType);
                context.Tracer.TraceTaskDoneMessage(this, "Your license type does not allow tag transformations.", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }

            // Reached only after every check has passed.
            context.License = license;
            context.Tracer.TraceTaskDoneMessage(this, "", TraceHighlight.Normal);
            return TaskResult.Completed;
        }

        /// <summary>
        /// Writes a start message: the free-mode notice for NoLicense, otherwise type, holder,
        /// optional scope, expiry as yyyy/MM/dd and the support code.
        /// </summary>
        private void PrintLicense(LicenseInfo license, SynchronizationContext context)
        {
            if (license.LicenseType == LicenseType.NoLicense)
			{
				context.Tracer.TraceTaskStartMessage(this, $"Free mode, limitations applied. {CHECK_PLANS_SENTENCE}", TraceHighlight.Normal);
				return;
			}

			// A null scope adds nothing; otherwise e.g. scope "Team" becomes " (Team)" right after
			// the holder name.
			string scope = license.Scope == null ? "" : $" ({license.Scope})";
			context.Tracer.TraceTaskStartMessage(this, $"{license.LicenseType} license for {license.IssuedTo}{scope}, valid until {license.ExpirationDate:yyyy/MM/dd}, support code: {license.SupportCode} (Please provide the support code for reporting incidents or license renewal.)", TraceHighlight.Normal);
        }

        /// <summary>
        /// Returns false only when the license is more than five days past expiry; within five days
        /// it traces an error but allows the run, and with under 30 days left it warns.
        /// </summary>
        private bool CheckLicenseExpiration(LicenseInfo license, SynchronizationContext context)
        {
            int remainingDays = license.RemainingDays;
            // E.g. RemainingDays = -6: tracked as expired by 6 days with the last argument false,
            // traced as a failed task done message, and false is returned.
            if (remainingDays < -5)
            {
                EventTracker.TrackLicExpired(license.LicenseType, license.Id, -remainingDays, false);
                context.Tracer.TraceTaskDoneMessage(this, "Your license has expired. Please contact support@vendor.example.", TraceHighlight.Error);
                return false;
            }

            // E.g. -3: tracked as expired by 3 days with the last argument true; TraceTaskMessage
            // is used instead of a done message because the task goes on.
            if (remainingDays < 0)
            {
                EventTracker.TrackLicExpired(license.LicenseType, license.Id, -remainingDays, true);
                context.Tracer.TraceTaskMessage(this, "Your license has expired. Please contact support@vendor.example.", TraceHighlight.Error);
                return true;
            }

            // E.g. 12 days left warns with "12"; 0 also lands here and warns with "0"; 30 or more
            // prints nothing.
            if (remainingDays < 30)
                context.Tracer.TraceWarning($"Your license is expiring in {remainingDays} days. Please contact support@vendor.example.");

            return true;
        }
    }
}
