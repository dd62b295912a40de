/*
 * Plugin contract with a name and one initialization call that takes setup arguments.
 */
namespace BelroDor.AzureDevOps.Plugins;

public interface IBelroDorPlugin
{
    string Name { get; }
    void Initialize(PluginInitializeArgs args);
}
