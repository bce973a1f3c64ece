/*
 * Parameterless marker for the property that holds a document's translatable text tree; one use
 * per property, not inherited.
 */
using System;

namespace LanriNia.Models.Helpers.LasernetHelper.Attributes
{
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public class LasernetTranslatableDocumentTextPropertyAttribute : Attribute
    {
        public LasernetTranslatableDocumentTextPropertyAttribute()
        {
        }
    }
}
