namespace BelroDor.Licensing;
/// <summary>
/// Stored as a byte; unlike BelroDorProduct, the values are explicit.
/// </summary>
public enum LicenseProduct : byte
{
    Unknown = 0,
    BelroDorForAzureDevOps = 1,
    BelroDorForJira = 2,
}
