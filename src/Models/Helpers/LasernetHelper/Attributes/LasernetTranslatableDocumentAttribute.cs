/*
 * Marks a class as the root of a named translatable document. The constructor stores its
 * documentType argument as DocumentName; one use per class, not inherited.
 */
using System;

namespace LanriNia.Models.Helpers.LasernetHelper.Attributes
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public class LasernetTranslatableDocumentAttribute : Attribute
    {
        public string DocumentName { get; }

        public LasernetTranslatableDocumentAttribute(string documentType)
        {
            DocumentName = documentType;
        }
    }
}
