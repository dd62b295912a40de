/*
 * Byte-backed enum of license kinds, with Unknown at zero.
 */
namespace BelroDor.AzureDevOps.Licensing;

public enum LicenseType : byte
{
    Unknown,
    PluginOnly,
    NoLicense,
    Free,
    Standard,
    Enterprise,
    Evaluation
}
