/*
 * Converts a string into a loaded field value.
 */
namespace BelroDor.Integration.FieldUpdaters;

public interface IFieldValueLoader
{

    object LoadValueFromString(string value);
}
