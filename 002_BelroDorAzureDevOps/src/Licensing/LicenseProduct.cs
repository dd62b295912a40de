namespace BelroDor.AzureDevOps.Licensing;

/// <summary>
/// Byte-backed, with the same order as BelroDorProduct, but a distinct type.
/// </summary>
public enum LicenseProduct : byte
{
    Unknown,
    BelroDorForAzureDevOps,
    BelroDorForJira
}
