/*
 * One named section of a translatable document, with its fields by key and optional child
 * sections. NestedSections starts null, unlike Fields, which the constructor requires, so check it
 * before walking the tree.
 */
using System.Collections.Generic;
using System.Reflection;
#nullable enable
namespace LanriNia.Models.Helpers.LasernetHelper.Translations;

public class LasernetTranslatableDocumentSection
{
    public LasernetTranslatableDocumentSection(string? sectionName, Dictionary<string,LasernetTranslatableDocumentSectionField> fields)
    {
        SectionName = sectionName;
        Fields = fields;
    }
    public string? SectionName { get; set; }
    public PropertyInfo? SectionPropertyReference { get; set; }
    public Dictionary<string, LasernetTranslatableDocumentSection>? NestedSections { get; set; }
    public Dictionary<string, LasernetTranslatableDocumentSectionField> Fields { get; set; }
}
