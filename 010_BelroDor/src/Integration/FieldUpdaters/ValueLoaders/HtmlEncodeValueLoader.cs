/*
 * HTML-encodes the field value, so characters such as < and & become entities.
 */
using System.Net;

namespace BelroDor.Integration.FieldUpdaters.ValueLoaders
{
    public class HtmlEncodeValueLoader : IFieldValueLoader
    {
        public object LoadValueFromString(string value)
        {
            return WebUtility.HtmlEncode(value);
        }
    }
}
