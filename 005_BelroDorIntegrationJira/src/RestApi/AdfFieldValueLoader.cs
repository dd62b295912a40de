/*
 * Wraps the given string, unchanged, in an AdfText, so this IFieldValueLoader yields an ADF model
 * object instead of a plain string.
 */
using BelroDor.Integration.FieldUpdaters;
using BelroDor.Integration.Jira.RestApi.Models.Adf;

namespace BelroDor.Integration.Jira.RestApi
{
    public class AdfFieldValueLoader : IFieldValueLoader
    {
        public object LoadValueFromString(string valueWithPlaceholders)
        {
            return new AdfText(valueWithPlaceholders);
        }        
    }
}
