/*
 * Converts backslashes to forward slashes, e.g. a\b becomes a/b.
 */
namespace BelroDor.Integration.FieldUpdaters.ValueLoaders
{
    public class UnixPathValueLoader : IFieldValueLoader
    {
        public object LoadValueFromString(string value)
        {
            return value.Replace('\\', '/');
        }
    }
}
