/*
 * Outcome of resolving a local/remote conflict; Unknown is the default zero value.
 */
namespace BelroDor.Tracing;

public enum ConflictResolutionResult
{
    Unknown = 0,
    Local = 1,
    Remote = 2,
    Skip = 3,
    Fail = 4,
    Quit = 5,
}
