using System.Collections.Generic;
using System.Reflection;
#nullable enable
namespace LanriNia.Models.Helpers.LasernetHelper.Translations;

/// <summary>
/// Sections are keyed by name. TextPropertyReference is not set by the constructor.
/// </summary>
public class LasernetTranslatableDocument
{
    public LasernetTranslatableDocument(string? documentType, Dictionary<string,LasernetTranslatableDocumentSection> sections)
    {
        DocumentType = documentType;
        Sections = sections;
    }
    public string? DocumentType { get; set; }
    /// <summary>
    /// Reflection handle to the property marked as the text property; null until assigned.
    /// </summary>
    public PropertyInfo? TextPropertyReference { get; set; }
    public Dictionary<string, LasernetTranslatableDocumentSection> Sections { get; set; }
}
