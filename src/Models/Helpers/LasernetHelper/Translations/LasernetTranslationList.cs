/*
 * Groups lists of translated sections under string keys; the dictionary starts empty and ready to
 * fill.
 */
using System.Collections.Generic;
#nullable enable
namespace LanriNia.Models.Helpers.LasernetHelper.Translations;

public class LasernetTranslationList
{
    public Dictionary<string , List<LasernetTranslatedSection>> Sections = new Dictionary<string, List<LasernetTranslatedSection>>();
}
