/*
 * Generic service contract with a description and a check of whether given arguments can be
 * handled.
 */
namespace BelroDor.AzureDevOps.Plugins;

public interface IService<in TServiceArgs>
{
    string ServiceDescription { get; }
    bool CanProcess(TServiceArgs args);
}
