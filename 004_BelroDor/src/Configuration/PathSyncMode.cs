/*
 * Path synchronization choice; NotSet is zero, the default.
 */
namespace BelroDor.Configuration
{
    public enum PathSyncMode
    {
        NotSet,
        SetOnLink
    }
}
