/*
 * Plugin contract: a display name plus an initialization entry point that receives
 * PluginInitializeArgs.
 */
using JetBrains.Annotations;
using System.Diagnostics.CodeAnalysis;

namespace BelroDor.Plugins;

[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
public interface IBelroDorPlugin
{
    string Name { get; }

    void Initialize(PluginInitializeArgs args);
}
