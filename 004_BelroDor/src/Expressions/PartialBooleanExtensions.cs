/*
 * Maps a fully known bool onto the matching PartialBoolean value.
 */
namespace BelroDor.Expressions;

public static class PartialBooleanExtensions
{
    public static PartialBoolean ToPartialBoolean(this bool value) => value ? PartialBoolean.True : PartialBoolean.False;
}
