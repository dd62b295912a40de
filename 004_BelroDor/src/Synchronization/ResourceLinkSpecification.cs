namespace BelroDor.Synchronization;

/// <summary>
/// How tags with a prefix (e.g. <c>@story:123</c>) become links: the link type (relationship), the
/// template of the target, the target's type and whether BelroDor tracks the link.
/// </summary>
public class ResourceLinkSpecification
{
    public string Prefix { get; }
    public string Type { get; }
    /// <summary>
    /// The type was taken from the base (synchronization/links) specification of the prefix.
    /// </summary>
    public bool UsesInheritedType { get; }
    public string LinkTemplate { get; }
    public string TargetType { get; }
    public bool Tracked { get; }
    public bool UsesBranchReference { get; }

    public ResourceLinkSpecification(string prefix, string type, bool usesInheritedType, string linkTemplate, string targetType, bool tracked = true, bool usesBranchReference = false)
    {
        Prefix = prefix;
        Type = type;
        UsesInheritedType = usesInheritedType;
        LinkTemplate = linkTemplate;
        TargetType = targetType;
        Tracked = tracked;
        UsesBranchReference = usesBranchReference;
    }
}
