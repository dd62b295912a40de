/*
 * Byte-backed license activation kind, with Unknown as the zero default.
 */
namespace BelroDor.AzureDevOps.Licensing;

public enum LicenseActivationType : byte
{
    Unknown = 0,
    NoActivation = 1,
}
