/*
 * Enum with two values; NotSet is the zero default, and SetOnLink is the other.
 */
namespace BelroDor.AzureDevOps.Configuration;

public enum PathSyncMode
{
    NotSet,
    SetOnLink
}
