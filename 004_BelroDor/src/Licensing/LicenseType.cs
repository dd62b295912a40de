/*
 * Byte-backed license kinds; Unknown is the zero default.
 */
namespace BelroDor.Licensing;

public enum LicenseType : byte
{
    Unknown = 0,
    PluginOnly = 1,
    NoLicense = 2,
    Free = 3,
    Standard = 4,
    Enterprise = 5,
    Evaluation = 6,
}
