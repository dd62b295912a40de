/*
 * What happened to a single scenario in a run, as recorded for tracing.
 */
namespace BelroDor.AzureDevOps.Tracing
{
    public enum ScenarioAction
    {
        Unknown,
        Skipped,
        Updated,
        Linked,
        Changed,
        Created,
        Matched,
        ReLinked
    }
}
