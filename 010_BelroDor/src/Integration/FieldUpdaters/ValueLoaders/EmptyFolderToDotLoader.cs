/*
 * Returns "." for a null or empty value and leaves any other value unchanged.
 */
namespace BelroDor.Integration.FieldUpdaters.ValueLoaders
{
    public class EmptyFolderToDotLoader : IFieldValueLoader
    {
        public object LoadValueFromString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return ".";
            }
            return value;
        }
    }
}
