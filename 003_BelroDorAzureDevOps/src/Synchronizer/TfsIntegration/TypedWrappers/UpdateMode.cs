/*
 * Three-way choice between no update, adding and updating.
 */
namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers
{
    public enum UpdateMode
    {
        None,
        Add,
        Update,
    }
}
