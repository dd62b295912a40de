/*
 * Loads the license from a configured key or from the license file, then validates it against the
 * running product, its expiry, the revocation feed and the features the current command uses,
 * returning FailedAndQuit at the first failed rule. Perform runs the steps in a fixed order: read,
 * print, revocation, product match, expiration for paid licenses, then the checks that need at
 * least a Basic license. The license is stored in context.License only after every check passes.
 * CheckLicenseRevoked is static so other tasks can reuse the feed lookup.
 */
using BelroDor.Configuration;
using static BelroDor.Configuration.CustomizationsConfiguration;
using BelroDor.Licensing;
using BelroDor.Plugins;
using BelroDor.Synchronization;
using BelroDor.Tasks.Feed;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using BelroDor.Utils;
using System;
using System.Linq;

namespace BelroDor.Tasks
{
    public class CheckLicenseTask : IBelroDorTask
    {
        private IPluginServiceRegistry _pluginServiceRegistry;
        private FeedService _feedService;

        public CheckLicenseTask(IPluginServiceRegistry _pluginServiceRegistry, FeedService _feedService)
        {
            this._pluginServiceRegistry = _pluginServiceRegistry;
            this._feedService = _feedService;
        }

        public const string LICENSE_KEY_ENVIRONMENT_VARIABLE = "BELRODOR_LICENSE_KEY";
        public const string CHECK_PLANS_SENTENCE = "Please check plans at https://vendor.example/plans or contact licensing@vendor.example to obtain a time-limited fully functional evaluation license.";
        /// <summary>
        /// Days past the expiration date during which a paid license still passes
        /// CheckLicenseExpiration, with an error trace; beyond this the task fails.
        /// </summary>
        const int LICENCE_GRACE_PERIOD_DAYS = 5;
        /// <summary>
        /// Remaining-day threshold below which an unexpired license produces an about-to-expire
        /// warning.
        /// </summary>
        const int LICENSE_WARNING_PERIOD_DAYS = 30;

        public int Level =>  0;

        public bool RunForFailedAndQuit => false;

        public override string ToString()
        {
            return GetType().Name;
        }

        /// <summary>
        /// Wraps the throwing overload, turning a BelroDorException into a traced failure and a
        /// false result with a null license; other exception types propagate. The start message
        /// naming the file path is traced only on failure, so a successful load adds no start line
        /// here.
        /// </summary>
        private bool ReadLicenseFromFile(CommandContext context, out LicenseInfo license)
        {
            try
            {
                license = ReadLicenseFromFile(context);
                return true;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskStartMessage(this, $"Loading license from '{context.Settings.AsSyncSettings().LicenseFilePath}'");
                context.Tracer.TraceTaskDoneWithError(this, $"Loading BelroDor license failed.", ex);
                license = null;
                return false;
            }
        }

        public TaskResult Perform(CommandContext context)
        {
            LicenseInfo license;

            // A license key in the sync settings takes precedence; the file is read only when the
            // key is null.
            if (context.Settings.AsSyncSettings().LicenseKey != null) {
                if (!ReadLicenseFromSingleKey(context, out license))
                    return TaskResult.FailedAndQuit;
            }
            else if (!ReadLicenseFromFile(context, out license))
                return TaskResult.FailedAndQuit;

            PrintLicense(license, context);
            // Telemetry records the type before any validation, so a license rejected later is
            // still reported.
            TelemetryContext.LicenseType = license.LicenseType;

            // Revocation is checked before product and expiry, so a revoked license fails with the
            // revoked error even if other checks would also fail.
            if (!CheckLicenseRevoked(this, context, _feedService, license))
                return TaskResult.FailedAndQuit;

            // The license product must match the product being run; a license issued for the other
            // product fails here with a product-specific error code. Any other product value
            // throws NotSupportedException, which this method does not catch.
            switch (context.Settings.Product)
            {
                case BelroDorProduct.BelroDorForAzureDevOps:
                    if (license.LicenseProduct != LicenseProduct.BelroDorForAzureDevOps)
                    {
                        context.Tracer.TraceTaskDoneWithError(this, ErrorCode.InvalidLicenseProduct, $"The license is not valid for this product!");
                        return TaskResult.FailedAndQuit;
                    }
                    break;

                case BelroDorProduct.BelroDorForJira:
                    if (license.LicenseProduct != LicenseProduct.BelroDorForJira)
                    {
                        context.Tracer.TraceTaskDoneWithError(this, ErrorCode.InvalidLicenseProductForJira, $"The license is not valid for this product! BelroDor for Azure DevOps licenses are not valid for BelroDor for Jira. Please contact licensing@vendor.example for cross-product licensing options.");
                        return TaskResult.FailedAndQuit;
                    }
                    break;

                default: throw new NotSupportedException($"Not supported product: {context.Settings.Product}");
            }

            // Free licenses skip the expiry check entirely.
            if (license.LicenseType > LicenseType.Free &&
                !CheckLicenseExpiration(license, context))
            {
                return TaskResult.FailedAndQuit;
            }

            // The checks from here on rely on the LicenseType ordering: anything ranked below
            // Basic, including Free, is refused pull, re-linking, more than one hierarchy, enabled
            // customizations and custom plugin services, each with its own telemetry tag and error
            // code.
            if (context.SyncAction == SyncAction.Pull && license.LicenseType < LicenseType.Basic)
            {
                TelemetryService.Instance.TrackLicenseLimit("pull");
                context.Tracer.TraceTaskDoneWithError(this, ErrorCode.LicenseTypeDoesNotAllowTwoWaySynchronization, $"Your license type does not allow two-way synchronization.");
                return TaskResult.FailedAndQuit;
            }

            if (context.SyncAction == SyncAction.ReLink && license.LicenseType < LicenseType.Basic)
            {
                TelemetryService.Instance.TrackLicenseLimit("comm_pubtr");
                context.Tracer.TraceTaskDoneWithError(this, ErrorCode.LicenseTypeDoesNotAllowRelinking, $"Your license type does not allow re-linking scenarios.");
                return TaskResult.FailedAndQuit;
            }

            if (context.Settings.Configuration.Hierarchies.Count > 1 &&
                license.LicenseType < LicenseType.Basic)
            {
                TelemetryService.Instance.TrackLicenseLimit("sync_hiers");
                context.Tracer.TraceTaskDoneWithError(this, ErrorCode.LicenseTypeDoesNotAllowMultipleHierarchies, $"Your license type does not allow specifying multiple hierarchies.");
                return TaskResult.FailedAndQuit;
            }

            // Materialized once so the same set is tested, tracked item by item in telemetry and
            // listed by name in the error.
            var allCustomizations = context.Settings.Configuration.Customizations.AllEnabledCustomizations.ToArray();
            if (allCustomizations.Any() &&
                license.LicenseType < LicenseType.Basic)
            {
                foreach (var customization in allCustomizations)
                    TelemetryService.Instance.TrackCustomizationLimit(customization);
                context.Tracer.TraceTaskDoneWithError(this, ErrorCode.LicenseTypeDoesNotAllowCustomization, $"Your license type does not allow customization(s): " + string.Join(", ", allCustomizations.Select(customization => customization.GetCustomizationName())) + ".");
                return TaskResult.FailedAndQuit;
            }

            // Any one of the three providers reporting custom services is enough to require a
            // Basic license.
            if ((_pluginServiceRegistry.ProjectLoaderProvider.HasCustomServices ||
                 _pluginServiceRegistry.SourceDocumentParserProvider.HasCustomServices ||
                 _pluginServiceRegistry.LocalArtifactAnalyzerProvider.HasCustomServices) &&
                license.LicenseType < LicenseType.Basic)
            {
                TelemetryService.Instance.TrackLicenseLimit("tool_plug");
                context.Tracer.TraceTaskDoneWithError(this, ErrorCode.LicenseTypeDoesNotAllowCustomServices, $"Your license type does not allow customizing synchronization services.");
                return TaskResult.FailedAndQuit;
            }

            TelemetryService.Instance.TrackLicenseUsage(license);
            context.License = license;

            context.Tracer.TraceTaskDoneMessage(this, "");
            return TaskResult.Completed;
        }

        /// <summary>
        /// Parses the key from the sync settings and reports where it came from: when the
        /// configured ToolSettings.License is blank, the key is described as coming from the
        /// environment variable. On BelroDorException it traces the start message and the error,
        /// then returns false with a null license; other exceptions propagate.
        /// </summary>
        private bool ReadLicenseFromSingleKey(CommandContext context, out LicenseInfo license)
        {
            string foundInSettings = string.IsNullOrWhiteSpace(context.Settings.Configuration.ToolSettings.License) ? " from environment variable 'BELRODOR_LICENSE_KEY'" : " from configured license key";
            string licenseKey = context.Settings.AsSyncSettings().LicenseKey;
            // Only a masked form of the key is logged. A key of 12 or more characters shows its
            // first 10 and last 2 characters around '...', so a 20-character key shows characters
            // 0–9 and 18–19; shorter keys show '???'.
            var baseString = licenseKey.Length < 12 ? "???" : licenseKey.Substring(0, 10) + "..." + licenseKey.Substring(licenseKey.Length - 2, 2);
            try
            {
                context.Tracer.LogVerbose($"Loading license key '{baseString}'{foundInSettings}...");
                license = LicenseReader.ReadLicenseFromSingleKey(licenseKey);
                return true;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskStartMessage(this, $"Loading license key '{baseString}'{foundInSettings}...");
                context.Tracer.TraceTaskDoneWithError(this, $"Loading BelroDor license failed.", ex);
                license = null;
                return false;
            }
        }

        /// <summary>
        /// Reads the file at the configured path. When the reader returns null, a Free license for
        /// the current product with ExpirationDate DateTime.MaxValue is substituted, so it passes
        /// the product match in Perform.
        /// </summary>
        private LicenseInfo ReadLicenseFromFile(CommandContext context)
        {
            var license = LicenseReader.ReadLicenseFromFile(context.FileSystem, context.Settings.AsSyncSettings().LicenseFilePath);
            if (license == null)
                license = new LicenseInfo
                {
                    LicenseType = LicenseType.Free,
                    LicenseProduct = GetLicenseProduct(context),
                    ExpirationDate = DateTime.MaxValue,
                };
            return license;
        }

        private LicenseProduct GetLicenseProduct(CommandContext context)
        {
            switch (context.Settings.Product)
            {
                case BelroDorProduct.BelroDorForAzureDevOps:
                    return LicenseProduct.BelroDorForAzureDevOps;
                case BelroDorProduct.BelroDorForJira:
                    return LicenseProduct.BelroDorForJira;
                default: throw new NotSupportedException(context.Settings.Product.ToString());
            }
        }

        /// <summary>
        /// Traces the source file path verbosely when it is set, then writes a task-start line.
        /// Free mode gets the limitation notice and returns; other types show the type, holder,
        /// optional scope in parentheses, expiry as yyyy/MM/dd and the support code.
        /// </summary>
        private void PrintLicense(LicenseInfo license, CommandContext context)
        {
            if (license.SourceFilePath != null)
            {
                context.Tracer.LogVerbose($"License loaded from '{license.SourceFilePath}'.");
            }

            if (license.LicenseType == LicenseType.Free)
            {
                context.Tracer.TraceTaskStartMessage(this, "Free mode, limitations applied. Please check plans at https://vendor.example/plans or contact licensing@vendor.example to obtain a time-limited fully functional evaluation license.");
                return;
            }

            string licenseScopePrefix = license.Scope == null ? "" : $" ({license.Scope})";
            context.Tracer.TraceTaskStartMessage(this, $"{license.LicenseType} license for {license.IssuedTo}{licenseScopePrefix}, valid until {license.ExpirationDate:yyyy/MM/dd}, support code: {license.SupportCode} (Please provide the support code for reporting incidents or license renewal.)");
        }

        /// <summary>
        /// Classifies RemainingDays against the grace and warning periods. With a grace period of
        /// 5, -6 is below -5 and fails. -3 is inside grace: it is traced as an error and tracked as
        /// expired-in-grace, yet returns true so the run continues. 12 is under 30 and gives a
        /// warning, and 30 or more passes silently.
        /// </summary>
        private bool CheckLicenseExpiration(LicenseInfo license, CommandContext context)
        {
            var remainingDays = license.RemainingDays;

            if (remainingDays < -LICENCE_GRACE_PERIOD_DAYS)
            {
                TelemetryService.Instance.TrackLicenseExpired(-remainingDays, false);
                context.Tracer.TraceTaskDoneWithError(this, ErrorCode.LicenseExpired, $"Your license has expired. Please contact licensing@vendor.example.");
                return false;
            }

            if (remainingDays < 0)
            {
                TelemetryService.Instance.TrackLicenseExpired(-remainingDays, true);
                context.Tracer.TraceTaskDoneWithError(this, ErrorCode.LicenseExpiredInGracePeriod, $"Your license has expired. Please contact licensing@vendor.example.");
            }
            else if (remainingDays < LICENSE_WARNING_PERIOD_DAYS)
            {
                context.Tracer.TraceWarning(WarningCode.LicenseAboutToExpire, $"Your license is expiring in {remainingDays} days. Please contact licensing@vendor.example.");
            }

            return true;
        }

        /// <summary>
        /// A null license argument falls back to context.License, and a missing or Free license
        /// passes without fetching the feed. Otherwise the feed is fetched on every call. If the
        /// feed lists the license as revoked, the revocation is tracked and traced against the
        /// given task, and false is returned.
        /// </summary>
        public static bool CheckLicenseRevoked(IBelroDorTask task, CommandContext context, FeedService feedService, LicenseInfo license = null)
        {
            if (license == null)
                license = context.License;
            if (license == null || license.LicenseType <= LicenseType.Free)
                return true;
            var feed = feedService.GetFeed();
            if (feedService.IsLicenseRevoked(feed, license))
            {
                TelemetryService.Instance.TrackLicenseRevoked(license);
                context.Tracer.TraceTaskDoneWithError(task, ErrorCode.LicenseIsRevoked, $"This license has been revoked. Please contact licensing@vendor.example.");
                return false;
            }
            return true;
        }
    }
}
