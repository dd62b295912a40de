/*
 * Pluggable service contract: a description, plus a check whether given arguments can be handled.
 */
using BelroDor.Analyzing;
using BelroDor.Parsing;

namespace BelroDor.Plugins;

/// <summary>
/// TServiceArgs is contravariant, so a service taking a base argument type also fits a derived one.
/// </summary>
public interface IService<in TServiceArgs>
{
    string ServiceDescription { get; }

    bool CanProcess(TServiceArgs args);
}
