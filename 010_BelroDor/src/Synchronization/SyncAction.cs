/*
 * The commands that can be run, one value each.
 */
namespace BelroDor.Synchronization
{
    public enum SyncAction
    {
        Push,
        Pull,
        PublishTestResults,
        LicenseCheck,
        ReLink,
        Init,
        Upgrade
    }
}
