/*
 * Returns the DescriptionAttribute text of an enum member, or ToString() when the member has no
 * attribute or when no single member matches, as with a combined flags value such as "A, B".
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace BelroDor.Utils
{
    internal static class EnumExtensions
    {
        public static string GetDescription(this Enum enumValue)
        {
            var memberInfo = enumValue.GetType().GetMember(enumValue.ToString()).FirstOrDefault();
            return memberInfo?.GetCustomAttributes(typeof(DescriptionAttribute), false)
                   .OfType<DescriptionAttribute>().FirstOrDefault()?.Description ?? enumValue.ToString();
        }
    }
}
