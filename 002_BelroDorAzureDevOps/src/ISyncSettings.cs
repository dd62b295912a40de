/*
 * Exposes the resolved synchronization settings that services such as tag analysis read: the
 * configuration, project and filter values, tag prefixes and link specifications. The product enum
 * below it has Unknown at zero.
 */
using System.Globalization;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Expressions;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps;

public interface ISyncSettings
{
    BelroDorConfiguration Configuration { get; }
    bool IsConfigurationResolved { get; }
    string BaseFolder { get; }
    BelroDorProduct Product { get; }
    bool IsDryRun { get; }
    ITagExpression TagFilter { get; }
    ITagExpression TagScope { get; }
    CultureInfo DefaultFeatureLanguage { get; }
    string TfsProjectUrl { get; }
    string TeamProjectName { get; }
    bool DisableLocalChanges { get; }
    string TestCaseTagPrefix { get; }
    WorkItemLinkSpecification[] WorkItemLinkPrefixes { get; }
    bool PrefixBackgroundSteps { get; }
    string BranchTagPrefix { get; }
    ITagTransformation TagTransformation { get; }
    /// <summary>
    /// When this is null, TagServices.GetTagData keeps every non-internal tag; otherwise it is
    /// evaluated once per tag.
    /// </summary>
    ITagExpression SupportedLocalTags { get; }
}

public enum BelroDorProduct
{
    Unknown,
    BelroDorForAzureDevOps,
    BelroDorForJira
}
