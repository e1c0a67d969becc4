/*
 * Turns an enum value into its EnumMember text when that attribute is present, and otherwise into
 * its plain name.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.DravoRia.Extensions
{
    internal static class EnumExtension
    {
        public static string GetEnumMemberValue(this Enum value)
        {
            // A flags combination or an undefined value has no single member name, so GetMember
            // finds nothing and the plain ToString text is returned.
            var memberInfo = value.GetType().GetMember(value.ToString());
            if (memberInfo.Length > 0)
            {
                var attributes = memberInfo[0].GetCustomAttributes(typeof(EnumMemberAttribute), false);
                if (attributes.Length > 0)
                    return ((EnumMemberAttribute)attributes[0]).Value;
            }

            return value.ToString();
        }
    }
}
