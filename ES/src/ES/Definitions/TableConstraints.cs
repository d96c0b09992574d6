/*
 * Field attributes that give a custom type name and a default value, with the default rendered as
 * text.
 */
using System;

namespace ES.Definitions
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class CustomTypeAttribute : Attribute
    {
        public readonly string type;

        public CustomTypeAttribute(string type)
        {
            this.type = type;
        }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class DefaultAttribute : Attribute
    {
        readonly object value;
        readonly bool addQuoteIfString;

        public DefaultAttribute(object value, bool addQuoteIfString = true)
        {
            this.value = value;
            this.addQuoteIfString = addQuoteIfString;
        }

        /// <summary>
        /// Enums become their integer value. Strings are wrapped in single quotes unless
        /// addQuoteIfString is false, so "abc" becomes 'abc'. Everything else uses ToString.
        /// </summary>
        public string GetValue()
        {
            if (value.GetType().IsEnum) return ((int)value).ToString();
            else if (value is string && addQuoteIfString) return "'" + value + "'";
            else return value.ToString();
        }
    }

}
