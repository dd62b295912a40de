/*
 * Converts forward slashes to backslashes, e.g. a/b becomes a\b.
 */
namespace BelroDor.Integration.FieldUpdaters.ValueLoaders
{
    public class WindowsPathValueLoader : IFieldValueLoader
    {
        public object LoadValueFromString(string value)
        {
            return value.Replace('/', '\\');
        }
    }
}
