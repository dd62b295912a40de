/*
 * Loads the license, or builds a free Test license when none is read, and checks it against the
 * configured product, its expiry and the features the run asks for. Perform runs these checks in a
 * fixed order and returns FailedAndQuit at the first one that fails, after tracing an error and,
 * for feature limits, recording tracker and telemetry events. LicenseType values are compared by
 * order: Test sits below the paid types, and every feature gate needs ProfessionalSingleUser or
 * above. Only a license that passes every check is stored in context.License, where later tasks
 * can read it.
 */
using System;
using System.Linq;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Configuration.CustomizationsConfiguration;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Licensing;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Plugins;
using BelroDor.AzureDevOps.Projects;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Synchronization;
using CustType = BelroDor.AzureDevOps.Configuration.CustomizationsConfiguration.CustomizationConfiguration;

namespace BelroDor.AzureDevOps.Tasks
{
    public class CheckLicenseTask : IBelroDorTask
    {
        /// <summary>
        /// Appended to the free-mode banner that PrintLicense prints for a Test license.
        /// </summary>
        public const string CHECK_PLANS_SENTENCE = "Please check plans at https://plans.vendor.example or contact licensing@vendor.example.";

        /// <summary>
        /// Its three providers are checked for custom plugin services, and the license must allow
        /// those.
        /// </summary>
        private readonly PluginServiceRegistry _pluginServiceRegistry;

        public int Level => 0;
        public bool RunForFailedAndQuit => false;

        public override string ToString() => GetType().Name;

        public CheckLicenseTask(PluginServiceRegistry pluginServiceRegistry)
        {
            _pluginServiceRegistry = pluginServiceRegistry;
        }

        public TaskResult Perform(SynchronizationContext context)
        {
            // A null result means no license was read, and the code falls back to the free Test
            // license below.
            LicenseInfo license = LicenseReader.ReadLicenseFromFile(context.Settings.AsSyncSettings().LicenseFilePath, false);
            if (license == null)
            {
                // The fallback takes its product from the settings, so it always passes the
                // product check. Its expiry is DateTime.MaxValue, but Test licenses skip the
                // expiry check anyway.
                license = new LicenseInfo
                {
                    LicenseType = LicenseType.Test,
                    LicenseProduct = GetLicenseProduct(context),
                    ExpirationDate = DateTime.MaxValue
                };
            }

            PrintLicense(license, context);

            // This is set before the product checks, so telemetry carries the license type even
            // when the task fails further down.
            TelemetryContext.LicenseType = license.LicenseType;

            // A license for one product fails a run of the other product. Any product outside the
            // two cases throws instead of returning a result.
            switch (context.Settings.Product)
            {
                case BelroDorProduct.BelroDorForAzureDevOps:
                    if (license.LicenseProduct != LicenseProduct.BelroDorForAzureDevOps)
                    {
                        context.Tracer.TraceTaskDoneMessage(this, "The license is not valid for this product!", TraceHighlight.Error);
                        return TaskResult.FailedAndQuit;
                    }
                    break;
                case BelroDorProduct.BelroDorForJira:
                    if (license.LicenseProduct != LicenseProduct.BelroDorForJira)
                    {
                        context.Tracer.TraceTaskDoneMessage(this, "The license is not valid for this product! BelroDor for Azure DevOps licenses are not valid for BelroDor for Jira. Please contact licensing@vendor.example for cross-product licensing options.", TraceHighlight.Error);
                        return TaskResult.FailedAndQuit;
                    }
                    break;
                default:
                    throw new NotSupportedException($"Not supported product: {context.Settings.Product}");
            }

            // Only types above Test reach the expiry check and usage tracking, so the free
            // fallback skips both.
            if (license.LicenseType > LicenseType.Test)
            {
                if (!CheckLicenseExpiration(license, context))
                    return TaskResult.FailedAndQuit;
                EventTracker.TrackLicUsage(license.LicenseType, license.Id);
            }

            // Pull and ReLink are refused for any type below ProfessionalSingleUser. Each refusal
            // records a tracker event and a telemetry limit event with its own key, then quits.
            if (context.SyncAction == SyncAction.Pull && license.LicenseType < LicenseType.ProfessionalSingleUser)
            {
                EventTracker.TrackBackSyncLimit(license.LicenseType);
                TelemetryServiceEvents.TrackLicenseLimit(TelemetryService.Instance, "pull", null, null);
                context.Tracer.TraceTaskDoneMessage(this, "Your license type does not allow two-way synchronization.", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }
            if (context.SyncAction == SyncAction.ReLink && license.LicenseType < LicenseType.ProfessionalSingleUser)
            {
                EventTracker.TrackReLinkLimit(license.LicenseType);
                TelemetryServiceEvents.TrackLicenseLimit(TelemetryService.Instance, "comm_pubtr", null, null);
                context.Tracer.TraceTaskDoneMessage(this, "Your license type does not allow re-linking scenarios.", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }

            // The list is built once, so the emptiness test, the per-customization tracking and
            // the error text all go over the same list.
            CustType[] allEnabledCustomizations = context.Settings.Configuration.Customizations.AllEnabledCustomizations.ToArray();

            // Every enabled customization is tracked, and all of them are named in one message.
            // For example, two enabled customizations A and B give "does not allow
            // customization(s): A, B.".
            if (allEnabledCustomizations.Any() &&
                license.LicenseType < LicenseType.ProfessionalSingleUser)
            {
                foreach (CustType customization in allEnabledCustomizations)
                {
                    EventTracker.TrackCustomizationLimit(customization.GetCustomizationName()+"-limit", license.LicenseType);
                    TelemetryServiceEvents.TrackCustomizationLimit(TelemetryService.Instance, customization);
                }
                context.Tracer.TraceTaskDoneMessage(this, "Your license type does not allow customization(s): " + String.Join(", ", allEnabledCustomizations.Select(customization => customization.GetCustomizationName())) + ".", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }

            // Custom services in any of the three plugin providers count as customizing
            // synchronization, and they need ProfessionalSingleUser or above.
            if ((_pluginServiceRegistry.BddProjectLoaderProvider.HasCustomServices
                || _pluginServiceRegistry.LocalTestCaseContainerParserProvider.HasCustomServices
                || _pluginServiceRegistry.LocalTestCaseAnalyzerProvider.HasCustomServices)
                && license.LicenseType < LicenseType.ProfessionalSingleUser)
            {
                EventTracker.TrackCustomizationLimit("plugin-limit", license.LicenseType);
                TelemetryServiceEvents.TrackLicenseLimit(TelemetryService.Instance, "tool_plug", null, null);
                context.Tracer.TraceTaskDoneMessage(this, "Your license type does not allow customizing synchronization services.", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }

            // This point is reached only when every check has passed, so telemetry usage and
            // context.License are set for valid licenses alone.
            TelemetryServiceEvents.TrackLicenseUsage(TelemetryService.Instance, license);

            context.License = license;

            context.Tracer.TraceTaskDoneMessage(this, "");
            return TaskResult.Completed;
        }

        /// <summary>
        /// Mirrors the product switch in Perform: it maps the configured product to the matching
        /// license product and throws for any other value.
        /// </summary>
        private LicenseProduct GetLicenseProduct(SynchronizationContext context)
        {
            switch (context.Settings.Product)
            {
                case BelroDorProduct.BelroDorForAzureDevOps: return LicenseProduct.BelroDorForAzureDevOps;
                case BelroDorProduct.BelroDorForJira: return LicenseProduct.BelroDorForJira;
                default:
                    throw new NotSupportedException(context.Settings.Product.ToString());
            }
        }

        /// <summary>
        /// The "loaded from" line is logged only when the license has a SourceFilePath. The banner
        /// shows either the free-mode text or the type, holder, optional scope, expiry date and
        /// support code.
        /// </summary>
        private void PrintLicense(LicenseInfo license, SynchronizationContext context)
        {
            if (license.SourceFilePath != null)
                context.Tracer.LogVerbose($"License loaded from '{license.SourceFilePath}'.");

            if (license.LicenseType == LicenseType.Test)
            {
                context.Tracer.TraceTaskStartMessage(this, "Free mode, limitations applied. " + CHECK_PLANS_SENTENCE);
            }
            else
            {
                // For example, a scope "Team" adds " (Team)", while a null scope adds nothing.
                string scopeText = license.Scope == null ? "" : $" ({license.Scope})";
                context.Tracer.TraceTaskStartMessage(this, $"{license.LicenseType} license for {license.IssuedTo}{scopeText}, valid until {license.ExpirationDate:yyyy/MM/dd}, support code: {license.SupportCode} (Please provide the support code for reporting incidents or license renewal.)");
            }
        }

        /// <summary>
        /// RemainingDays falls into bands. Below -5 fails. From -5 to -1 passes, with an error
        /// message and true as the last tracking argument. From 0 to 29 passes with a warning. 30
        /// or more passes silently. For example, -3 passes and reports 3 days expired, while -6
        /// fails and reports 6.
        /// </summary>
        private bool CheckLicenseExpiration(LicenseInfo license, SynchronizationContext context)
        {
            int remainingDays = license.RemainingDays;
            if (remainingDays < -5)
            {
                EventTracker.TrackLicExpired(license.LicenseType, license.Id, -remainingDays, false);
                TelemetryServiceEvents.TrackLicenseExpired(TelemetryService.Instance, -remainingDays, false);
                context.Tracer.TraceTaskDoneMessage(this, $"Your license has expired. Please contact licensing@vendor.example.", TraceHighlight.Error);
                return false;
            }
            else if (remainingDays < 0)
            {
                EventTracker.TrackLicExpired(license.LicenseType, license.Id, -remainingDays, true);
                TelemetryServiceEvents.TrackLicenseExpired(TelemetryService.Instance, -remainingDays, true);
                // Traced as a plain task message, since Perform goes on after it.
                context.Tracer.TraceTaskMessage(this, $"Your license has expired. Please contact licensing@vendor.example.", TraceHighlight.Error);
            }
            else if (remainingDays < 30)
            {
                context.Tracer.TraceWarning($"Your license is expiring in {remainingDays} days. Please contact licensing@vendor.example.");
            }

            return true;
        }
    }
}
