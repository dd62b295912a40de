using System.Globalization;
using BelroDor.Configuration;
using BelroDor.Synchronization;

namespace BelroDor
{
    /// <summary>
    /// The settings of the running command: the resolved configuration and the values worked out
    /// from it and from the command line.
    /// </summary>
    public interface IBelroDorSettings
    {
        BelroDorConfiguration Configuration { get; }
        string BaseFolder { get; }
        CultureInfo DefaultDocumentLanguage { get; }
        RequirementSynchronizationSpecification[] RequirementSynchronizations { get; }
        System.Collections.Generic.IEnumerable<IFieldUpdater> FieldUpdaters { get; }
        string TestCaseTagPrefix { get; }
        string BranchTagPrefix { get; }
        /// <summary>
        /// The tag prefixes that specify links (synchronization/links).
        /// </summary>
        ResourceLinkSpecification[] ResourceLinkSpecifications { get; }
        /// <summary>
        /// Null when every local tag is synchronized.
        /// </summary>
        Expressions.ITagNameExpression SupportedLocalTags { get; }
    }
}
