/*
 * Checks that the dispatch-note header type is described as a translatable document with named
 * sections, including a section nested under another. It also checks that TranslateDocument copies
 * translated texts into the header's Texts object by section and field name. Unknown sections and
 * fields are dropped without error, and sections with no input stay null.
 */
using LanriNia.Helpers;
using LanriNia.Models.Helpers.LasernetHelper.Documents;
using LanriNia.Models.Helpers.LasernetHelper.Translations;

namespace LanriNia.Tests;

public class LasernetTranslationTests
{
    /// <summary>
    /// Builds a translated section from (field, text) pairs; NestedSections already exists on a new
    /// section, since the test adds to it directly.
    /// </summary>
    private static LasernetTranslatedSection Section(string name, params (string field, string text)[] fields) => new()
    {
        SectionName = name,
        Fields = fields.Select(f => new LasernetTranslatedSectionField { FieldName = f.field, Text = f.text }).ToList()
    };

    [Fact]
    public async Task DispatchNoteTextsAreTranslatedIntoNestedSections()
    {
        var definition = await LasernetHelper.GetTranslatableDocument(typeof(LasernetDispatchNoteHeader));
        Assert.Equal("DispatchNote", definition.DocumentType);
        Assert.Equal("Texts", definition.TextPropertyReference!.Name);
        Assert.Contains("ReturnInformation", definition.Sections.Keys);
        // Nested sections are keyed by name under their parent section.
        Assert.Contains("Header", definition.Sections["DispatchLines"].NestedSections!.Keys);

        var lines = Section("DispatchLines");
        lines.NestedSections.Add(Section("Header", ("ItemnumberText", "Varenr."), ("Unknown", "x")));
        var header = new LasernetDispatchNoteHeader();
        await LasernetHelper.TranslateDocument(header, definition, new List<LasernetTranslatedSection>
        {
            Section("References", ("OrdernumberText", "Ordrenummer")),
            Section("ReturnInformation", ("ReturnText1", "Retur")),
            Section("NoSuchSection", ("HeaderText", "ignored")),
            lines
        });

        Assert.Equal("Ordrenummer", header.Texts!.References!.OrdernumberText);
        // The section named ReturnInformation lands in the Return property, so section names need
        // not match property names.
        Assert.Equal("Retur", header.Texts.Return!.ReturnText1);
        Assert.Equal("Varenr.", header.Texts.DispatchLines!.Header!.ItemnumberText);
        Assert.Null(header.Texts.Footer);
    }
}
