/*
 * Holds one resolved requirement synchronization entry: the configuration entry, its parsed
 * condition over local test cases, its link specifications, the branch tag prefix and the field
 * updaters. Source, TargetType, TagPrefix and AcceptanceCriteriaSeparator read the configuration
 * entry on every access.
 */
using System.Collections.Generic;
using BelroDor.Configuration;
using BelroDor.Expressions;

namespace BelroDor.Synchronization;

/// <summary>
/// One configured requirement synchronization (customizations/requirementSynchronization/requirements[]),
/// resolved: its condition parsed, its links and field updaters set up.
/// </summary>
public class RequirementSynchronizationSpecification
{
    public CustomizationsConfiguration.RequirementSynchronizationRequirementConfiguration Configuration { get; }
    public ILocalTestCaseExpression Condition { get; }
    public ResourceLinkSpecification[] ResourceLinkSpecifications { get; }
    /// <summary>
    /// Null unless the branch tag customization is enabled.
    /// </summary>
    public string BranchTagPrefix { get; }
    /// <summary>
    /// Starts empty and the constructor adds nothing, so updaters are added to this list after
    /// construction.
    /// </summary>
    public List<IFieldUpdater> FieldUpdaters { get; } = new List<IFieldUpdater>();

    public string Source => Configuration.Source;
    public string TargetType => Configuration.TargetType;
    public string TagPrefix => Configuration.TagPrefix;
    public string AcceptanceCriteriaSeparator => Configuration.AcceptanceCriteriaSeparator;

    /// <summary>
    /// No argument is checked for null here, but the pass-through properties need a non-null
    /// configuration.
    /// </summary>
    public RequirementSynchronizationSpecification(CustomizationsConfiguration.RequirementSynchronizationRequirementConfiguration configuration,
        ILocalTestCaseExpression condition, ResourceLinkSpecification[] resourceLinkSpecifications, string branchTagPrefix)
    {
        Configuration = configuration;
        Condition = condition;
        ResourceLinkSpecifications = resourceLinkSpecifications;
        BranchTagPrefix = branchTagPrefix;
    }
}
