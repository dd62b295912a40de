/*
 * Enum of output verbosity levels, from Unknown at zero up to Debug.
 */
namespace BelroDor.AzureDevOps.Configuration;

public enum OutputLevel
{
    Unknown,
    Normal,
    Verbose,
    Debug
}
