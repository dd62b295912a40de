/*
 * Choice of handling for additional nodes; Default is the explicit zero.
 */
namespace BelroDor.Configuration;

public enum HierarchyOnAdditionalNodesHandling
{
    Default = 0,
    Keep = 1,
    Warning = 2,
    Delete = 3,
    Ignore = 4,
}
