/*
 * One translatable field: its name, an optional reflection handle to its property, and BCID and
 * OriginalBCID, which both start as empty strings.
 */
using System.Reflection;
#nullable enable
namespace LanriNia.Models.Helpers.LasernetHelper.Translations;

public class LasernetTranslatableDocumentSectionField
{
    public LasernetTranslatableDocumentSectionField(string fieldName)
    {
        FieldName = fieldName;
    }
    public string FieldName { get; set; }
    public PropertyInfo? FieldPropertyReference { get; set; }
    public string BCID { get; set; } = string.Empty;
    public string OriginalBCID { get; set; } = string.Empty;
}
