/*
 * Turns a string that may hold placeholders into a field value.
 */
namespace BelroDor.AzureDevOps.Synchronization
{
    public interface IFieldValueLoader
    {

        object LoadValueFromString(string valueWithPlaceholders);
    }
}
