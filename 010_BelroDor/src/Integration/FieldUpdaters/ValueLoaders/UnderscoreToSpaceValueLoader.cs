/*
 * Replaces every underscore with a space, e.g. Login_Page becomes Login Page.
 */
namespace BelroDor.Integration.FieldUpdaters.ValueLoaders
{
    public class UnderscoreToSpaceValueLoader : IFieldValueLoader
    {
        public object LoadValueFromString(string value)
        {
            return value.Replace('_', ' ');
        }
    }
}
