using System.ComponentModel;
using System.Reflection;

namespace LanriNia.Helpers
{
    /// <summary>
    /// Names without a DescriptionAttribute fall back to the name itself.
    /// </summary>
    public class EnumHelper
    {
        /// <summary>
        /// Returns the Description from the DescriptionAttribute on Enum, Takes an Enum as input
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string GetDescription(Enum value)
        {
            // GetField returns null for a value that matches no single named member, such as
            // combined flags or an undefined number, and the call then throws.
            var attrs = (DescriptionAttribute[])value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attrs.Length == 0)
            {
                return value.ToString();
            }
            return attrs[0].Description;
        }

        /// <summary>
        /// Returns the Description from the DescriptionAttribute on Enum, Takes an Enum type and string as input
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string GetDescription(Type enumType, string value)
        {
            // value must be an exact field name; a wrong name makes GetField return null and
            // throws.
            var attrs = (DescriptionAttribute[])enumType.GetField(value).GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attrs.Length == 0)
            {
                return value;
            }
            return attrs[0].Description;
        }

        public static string GetDescription<T>(string value)
        {
            return GetDescription(typeof(T), value);
        }

        /// <summary>
        /// Meant for enum values; a non-enum argument resolves the field by its ToString text.
        /// </summary>
        public static string GetDescription(object value)
        {
            return GetDescription(value.GetType(), value.ToString());
        }
    }
}
