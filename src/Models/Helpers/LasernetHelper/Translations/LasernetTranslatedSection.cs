/*
 * Tree node for translated output: a name, child sections and fields; both lists start empty, so
 * callers can add without null checks.
 */
using System.Collections.Generic;
#nullable enable
namespace LanriNia.Models.Helpers.LasernetHelper.Translations;

public class LasernetTranslatedSection
{
    public string SectionName = "";
    public List<LasernetTranslatedSection> NestedSections = new List<LasernetTranslatedSection>();
    public List<LasernetTranslatedSectionField> Fields = new List<LasernetTranslatedSectionField>();
} 
