/*
 * Marks a class as a named translatable section, at most once per class and not passed to
 * subclasses. The name is read back through SectionName.
 */
using System;

namespace LanriNia.Models.Helpers.LasernetHelper.Attributes
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public class LasernetTranslatableDocumentSectionAttribute : Attribute
    {
        public string SectionName { get; }

        public LasernetTranslatableDocumentSectionAttribute(string sectionName)
        {
            SectionName = sectionName;
        }
    }
}
