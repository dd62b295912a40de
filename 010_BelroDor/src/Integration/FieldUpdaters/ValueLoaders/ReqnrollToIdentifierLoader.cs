/*
 * Converts a field value into an identifier using the ToIdentifier string extension.
 */
using BelroDor.SpecFlow;

namespace BelroDor.Integration.FieldUpdaters.ValueLoaders
{
    public class ReqnrollToIdentifierLoader : IFieldValueLoader
    {
        public object LoadValueFromString(string value)
        {
            return value.ToIdentifier();
        }
    }
}
