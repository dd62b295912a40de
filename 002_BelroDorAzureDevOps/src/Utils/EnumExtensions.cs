/*
 * Returns an enum value's Description attribute text, falling back to its name.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace BelroDor.AzureDevOps.Utils
{
    static class EnumExtensions
    {
        public static string GetDescription(this Enum enumValue)
        {
            // A flags combination or an undefined number has no single member with that name, so
            // the null chain falls through to ToString.
            var attribute = enumValue.GetType()
                                       .GetMember(enumValue.ToString()).FirstOrDefault()
                                       ?.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault()
                                       ?.Description;
            return attribute ?? enumValue.ToString();
        }
    }
}
