/*
 * Action kinds reported for a scenario; Unknown is the default value.
 */
namespace BelroDor.Tracing
{
    public enum ScenarioAction
    {
        Unknown,
        Skipped,
        Updated,
        Linked,
        Removed,
        Changed,
        Created,
        Matched,
        ReLinked,
    }
}
