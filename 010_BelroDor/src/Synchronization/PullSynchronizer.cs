/*
 * Pulls remote test-case changes into a local scenario. ChangeScenario opens the remote
 * synchronizer, hashes local and remote data, asks the action detector whether a pull is needed,
 * and then returns a deferred update built from an adjusted copy of the remote data. Remote links
 * are turned into local resource links by matching them against the configured link specifications
 * to find a tag prefix. GetFeatureFileContent renders a complete feature-file text for a remote
 * test case.
 */
#nullable disable
using BelroDor.Analyzing;
using static BelroDor.Configuration.CustomizationsConfiguration;
using BelroDor.Gherkin;
using BelroDor.Integration;
using BelroDor.Integration.Helpers;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.IO;
using BelroDor.Parsing;
using BelroDor.Projects;
using BelroDor.Tracing;
using System;
using System.Linq;
using System.Text;
using Gherkin;
using Gherkin.Ast;

namespace BelroDor.Synchronization
{
    public class PullSynchronizer : SynchronizerBase
    {
        public PullSynchronizer(BelroDorSettings settings, TagServices tagServices, IManagedWorkItemSynchronizerManager synchronizerManager, BelroDorTracer tracer, ActionDetector actionDetector, ITestCaseFormatter testCaseFormatter, LocalArtifactAnalyzerProvider localArtifactAnalyzerProvider, ISyncHashCalculator syncHashCalculator, IRemoteTestCaseParser remoteTestCaseParser, RelationTypes relationTypes, IFileSystem fileSystem)
            : base(settings, tagServices, synchronizerManager, tracer, actionDetector, testCaseFormatter, localArtifactAnalyzerProvider, syncHashCalculator, remoteTestCaseParser, relationTypes, fileSystem)
        { }

        public Action<ISourceDocumentUpdater> ChangeScenario(ArtifactSyncContext artifactSyncContext, TestCaseIdentifier testCaseId)
        {
            var testCaseSynchronizer = OpenWorkItemSynchronizer(testCaseId, artifactSyncContext);
            // Recorded on the context so that later steps receiving the context can reach the
            // synchronizer.
            artifactSyncContext.Synchronizer = testCaseSynchronizer;
            var integrationServices = artifactSyncContext.CommandContext.GetIntegrationServices();

            var localTestCaseSource = GetArtifactSyncData(artifactSyncContext);
            var localHash = CalculateLocalArtifactHash(localTestCaseSource);
            var remoteTestCaseSource = GetRemoteArtifactSyncData(artifactSyncContext, testCaseSynchronizer);
            var remoteHash = SyncHashCalculator.CalculateForRemoteWithUntrackedLinks(remoteTestCaseSource, null);
            var remoteChangeInfo = testCaseSynchronizer.GetLastChangeInfo(artifactSyncContext.SourceDocument.KeywordParser);
            // A null return means nothing is to be updated; callers must handle null instead of an
            // action.
            if (!ActionDetector.DetectPullAction(localTestCaseSource, localHash, remoteTestCaseSource, remoteHash, remoteChangeInfo, testCaseSynchronizer, artifactSyncContext))
            {
                Tracer.LogVerbose("No change detected on the test case to be pulled.");
                return null;
            }
            Tracer.LogVerbose("Changing scenario in feature file... The scenario has to be re-synchronized for proper synchronization of the automation.");

            var resourceLinks = GetResourceLinks(remoteTestCaseSource, localTestCaseSource, integrationServices, artifactSyncContext);
            // The title and tag overrides below act on this shallow copy; Tags is reassigned to
            // new arrays rather than modified, so the original remote data keeps its own tag
            // array.
            var transformedRemoteTestCaseSource = remoteTestCaseSource.MemberwiseClone();

            // With title synchronization disabled, the pulled scenario keeps its local title.
            if (Settings.Configuration.Customizations.DoNotSynchronizeTitle.Enabled)
                transformedRemoteTestCaseSource.Title = localTestCaseSource.Title;

            // Union keeps local tags the remote side cannot hold and also drops duplicates, for
            // example remote tags {a, b} and unsupported local tags {b, c} give {a, b, c}.
            var notSupportedLocalTags = TagServices.GetNotSupportedLocalTags(artifactSyncContext);
            if (notSupportedLocalTags.Length> 0)
                transformedRemoteTestCaseSource.Tags = transformedRemoteTestCaseSource.Tags.Union(notSupportedLocalTags).ToArray();

            // Tags reported as removed are merged back in the same way so the update keeps them on
            // the scenario.
            var removedTags = TagServices.GetRemovedTags(artifactSyncContext);
            if (removedTags.Length > 0)
                transformedRemoteTestCaseSource.Tags = transformedRemoteTestCaseSource.Tags.Union(removedTags).ToArray();

            var testCaseLink = new IdLink(testCaseSynchronizer.Id, Settings.TestCaseTagPrefix);

            // Nothing is written here; the returned action applies the captured values only when
            // the caller invokes it with an updater.
            return u => u.UpdateLocalArtifact(artifactSyncContext.LocalArtifact.AsLocalTestCase(), localTestCaseSource, transformedRemoteTestCaseSource, testCaseLink, resourceLinks);
        }

        private ResourceLink[] GetResourceLinks(ArtifactSyncData remoteArtifactSyncData, ArtifactSyncData localArtifactSyncData, IIntegrationServices integrationServices, ArtifactSyncContext artifactSyncContext)
        {
            // Links for which no tag prefix can be determined yield null and are left out of the
            // result.
            return remoteArtifactSyncData.Links.Select(l => GetResourceLink(l, localArtifactSyncData, integrationServices, artifactSyncContext)).Where(al => al != null).ToArray();
        }

        private ResourceLink GetResourceLink(LinkData linkData, ArtifactSyncData localArtifactSyncData, IIntegrationServices integrationServices, ArtifactSyncContext artifactSyncContext)
        {
            // If the local side already has a matching link that came from a tag, that tag is
            // reused as is and no configuration lookup happens.
            var localLink = localArtifactSyncData.Links.FirstOrDefault(l => ManagedWorkItemSynchronizer.LinkEqual(l, linkData, RelationTypes));
            if (localLink != null && localLink.SourceTag != null)
            {
                return ResourceLink.CreateFromSourceTag(localLink.SourceTag);
            }

            var defaultLinkType = RelationTypes.TestsRelationType.Name;
            // Specifications without a Type count as the tests relation type.
            var matchingTypeResourceLinkSpecs = Settings.ResourceLinkSpecifications.Where(p => (p.Type ?? defaultLinkType) == linkData.Type).ToArray();
            string targetType = null;
            string prefix;
            // With no matching specification there is no prefix, with exactly one its prefix is
            // used, and with several they are narrowed by target type when any of them declares
            // one. Example: spec A without a target type and spec B with target "Requirement" both
            // survive for a link to a Requirement item, because a null target matches every type,
            // so a warning is traced and A's prefix is used.
            if (matchingTypeResourceLinkSpecs.Length == 0)
                prefix = null;
            else if (matchingTypeResourceLinkSpecs.Length == 1)
                prefix = matchingTypeResourceLinkSpecs[0].Prefix;
            else
            {
                if (matchingTypeResourceLinkSpecs.Any(p => p.TargetType != null))
                {
                    targetType = GetWorkItemType(linkData.WorkItemIdentifier, integrationServices);
                    // If the type lookup failed, no narrowing happens and all candidates remain.
                    if (targetType != null)
                    {
                        matchingTypeResourceLinkSpecs = matchingTypeResourceLinkSpecs.Where(p => p.TargetType == null || p.TargetType.Equals(targetType)).ToArray();
                    }
                }
                if (matchingTypeResourceLinkSpecs.Length > 1)
                    Tracer.TraceWarning(WarningCode.MultipleTagPrefixMatchesRemoteLink, $"Multiple tag prefixes match the link (#{linkData.WorkItemIdentifier}) to be pulled: {string.Join(", ", matchingTypeResourceLinkSpecs.Select(p => p.Prefix))}. Choosing the first one. You can set the type of the target resource with 'synchronization/links[]/targetType' to choose the right prefix automatically.", null, null, null, artifactSyncContext);
                // Filtering by target type can leave nothing, in which case the prefix stays null.
                prefix = matchingTypeResourceLinkSpecs.Any() ? matchingTypeResourceLinkSpecs[0].Prefix : null;
            }

            if (prefix == null)
            {
                // The remote type is fetched here only for the warning message, unless it was
                // already retrieved above.
                if (targetType == null)
                    targetType = GetWorkItemType(linkData.WorkItemIdentifier, integrationServices);
                Tracer.TraceWarning(WarningCode.NoMatchingTagPrefixForRemoteLink, $"Unable to pull link (#{linkData.WorkItemIdentifier}): No link is configured in 'synchronization/links' for target type '{targetType}' and the relation type '{linkData.Type}'. Link pull ignored.", null, null, null, artifactSyncContext);
                return null;
            }

            // The remote work item identifier becomes the resource name of the link, combined with
            // the chosen prefix.
            return new ResourceLink(linkData.WorkItemIdentifier.ToString(), "__workItem", prefix, null, null);
        }

        /// <summary>
        /// Every exception from the lookup is logged at verbose level and turned into a null
        /// result, so an unreachable item never stops a pull.
        /// </summary>
        private string GetWorkItemType(WorkItemIdentifier workItemIdentifier, IIntegrationServices integrationServices)
        {
            try
            {
                return integrationServices.GetWorkItem(workItemIdentifier).Type;
            }
            catch (Exception ex)
            {
                Tracer.LogVerbose($"Unable to get Work Item type of #{workItemIdentifier}. Ignored.", ex);
                return null;
            }
        }

        internal string GetFeatureFileContent(GherkinDialect gherkinDialect, ManagedWorkItemSynchronizer testCaseSynchronizer, ArtifactSyncData remoteArtifactSyncData, bool addDescription)
        {
            var formatter = new GherkinLocalTestCaseFormatter(new GherkinKeywordParser(gherkinDialect));

            var testCaseLink = new IdLink(testCaseSynchronizer.Id, Settings.TestCaseTagPrefix);

            var content = new StringBuilder();
            // The dialect's first feature keyword is used, so the header follows the language of
            // the given dialect.
            content.Append(gherkinDialect.FeatureKeywords.First())
                .Append(": ")
                .AppendLine(testCaseSynchronizer.Id.ToString());
            // The description embeds the current time, so the output differs between runs whenever
            // addDescription is true.
            if (addDescription)
                content.AppendLine($"  synchronized from Azure DevOps test case {testCaseSynchronizer.Id} at {DateTimeOffset.Now}.");
            content.AppendLine()
                .AppendLine($"@{testCaseLink.LinkPrefix}:{testCaseLink.Id}")
                .Append(formatter.GetScenarioText(remoteArtifactSyncData, true, null, false));

            return content.ToString();
        }
    }
}
