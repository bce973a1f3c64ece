/*
 * Gives a property a translatable field name, which can be any string rather than the property's
 * own name. Subclasses do not inherit it.
 */
using System;

namespace LanriNia.Models.Helpers.LasernetHelper.Attributes
{
    [AttributeUsage(AttributeTargets.Property, Inherited = false)]
    public class LasernetTranslatableDocumentFieldAttribute : Attribute
    {
        public string FieldName { get; }

        public LasernetTranslatableDocumentFieldAttribute(string fieldName)
        {
            FieldName = fieldName;
        }
    }
}
