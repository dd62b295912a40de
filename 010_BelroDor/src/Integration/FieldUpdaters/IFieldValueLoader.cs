/*
 * Turns a string into a field value object.
 */
namespace BelroDor.Integration.FieldUpdaters
{
    public interface IFieldValueLoader
    {
        object LoadValueFromString(string value);
    }
}
