/*
 * A factory creates a loader, and the loader produces an IBddProject and describes where it came
 * from.
 */
namespace BelroDor.AzureDevOps.Synchronizer.Projects
{
    public interface IBddProjectLoader
    {
        IBddProject LoadProject();
        string GetSourceDescription();
    }

    public interface IBddProjectLoaderFactory
    {
        IBddProjectLoader CreateProjectLoader();
    }
}
