/*
 * One translated field's name and text, both defaulting to empty.
 */
#nullable enable
namespace LanriNia.Models.Helpers.LasernetHelper.Translations;

public class LasernetTranslatedSectionField
{
    public string FieldName = "";
    public string Text = "";
}
