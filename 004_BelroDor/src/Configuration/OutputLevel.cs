/*
 * Output detail levels; the values rise from Unknown at zero to Debug at three.
 */
namespace BelroDor.Configuration
{
    public enum OutputLevel
    {
        Unknown,
        Normal,
        Verbose,
        Debug
    }
}
