namespace BelroDor.AzureDevOps.TfsIntegration.TypedWrappers
{
    /// <summary>
    /// None is the default value of this enum.
    /// </summary>
    public enum UpdateMode
    {
        None,
        Add,
        Update
    }
}
