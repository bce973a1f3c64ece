/*
 * Models a dispatch note's Body element for XmlSerializer: an optional comment block and an
 * optional list of dispatch lines. The comment classes carry section and field attributes named
 * like their XML elements, which marks their text as translatable. Dispatch lines carry plain data
 * only.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using LanriNia.Models.Helpers.LasernetHelper.Attributes;

namespace LanriNia.Models.Helpers.LasernetHelper.Documents
{
    [XmlRoot("Body")]
    public class LasernetDispatchNoteBody
    {
        public LasernetDispatchNoteBody()
        {
        }

        /// <summary>
        /// Both sections are nullable: XmlSerializer writes no element for a null section, and the
        /// property stays null when its element is missing on read.
        /// </summary>
        [XmlElement("Comments")]
        public LasernetDispatchNoteBodyComments? Comments { get; set; }

        [XmlElement("DispatchLines")]
        public LasernetDispatchNoteBodyDispatchLines? DispatchLines { get; set; }
    }

    [XmlRoot("Comments")]
    [LasernetTranslatableDocumentSection("Comments")]
    public class LasernetDispatchNoteBodyComments
    {
        public LasernetDispatchNoteBodyComments()
        {
        }

        /// <summary>
        /// XmlElement on a list makes each item a repeated Comment element directly inside
        /// Comments, with no extra wrapper element; an empty list writes no Comment elements.
        /// </summary>
        [XmlElement("Comment")]
        public List<LasernetDispatchNoteBodyComment>? Comment { get; set; }
    }

    [XmlRoot("Comment")]
    [LasernetTranslatableDocumentSection("Comment")]
    public class LasernetDispatchNoteBodyComment
    {
        public LasernetDispatchNoteBodyComment()
        {
        }
        /// <summary>
        /// These strings default to null, so an unset one is left out on write rather than written
        /// as an empty element.
        /// </summary>
        [XmlElement("Text")]
        [LasernetTranslatableDocumentField("Text")]
        public string? Text { get; set; }

        [XmlElement("Code")]
        [LasernetTranslatableDocumentField("Code")]
        public string? Code { get; set; }

        [XmlElement("CodeText")]
        [LasernetTranslatableDocumentField("CodeText")]
        public string? CodeText { get; set; }
    }

    [XmlRoot("DispatchLines")]
    public class LasernetDispatchNoteBodyDispatchLines
    {
        public LasernetDispatchNoteBodyDispatchLines()
        {
        }

        [XmlElement("DispatchLine")]
        public List<LasernetDispatchNoteBodyDispatchLine>? DispatchLine { get; set; }
    }

    [XmlRoot("DispatchLine")]
    public class LasernetDispatchNoteBodyDispatchLine
    {
        /// <summary>
        /// Line strings start empty, so unset text fields still appear as empty elements. The
        /// nullable quantities and weights stay null when their elements are absent on read.
        /// </summary>
        [XmlElement("Itemnumber")]
        public string Itemnumber { get; set; } = string.Empty;

        [XmlElement("Description")]
        public string Description { get; set; } = string.Empty;
        [XmlElement("QuantityConfirmed")]
        public int? QuantityConfirmed { get; set; }

        [XmlElement("QuantityRemaining")]
        public int? QuantityRemaining { get; set; }

        [XmlElement("QuantityOrdered")]
        public int? QuantityOrdered { get; set; }

        [XmlElement("PackagingUnit")]
        public string PackagingUnit { get; set; } = string.Empty;

        /// <summary>
        /// XmlSerializer formats decimals with invariant XML rules, so weights use a dot as the
        /// separator whatever the current culture.
        /// </summary>
        [XmlElement("Weight")]
        public decimal? Weight { get; set; }

        [XmlElement("TotalWeight")]
        public decimal? TotalWeight { get; set; }

        [XmlElement("Ordernumber")]
        public string Ordernumber { get; set; } = string.Empty;

        [XmlElement("ExternalDocumentNumber")]
        public string ExternalDocumentNumber { get; set; } = string.Empty;

        [XmlElement("TariffNumber")]
        public string TariffNumber { get; set; } = string.Empty;

        [XmlElement("CountryOfOrigin")]
        public string CountryOfOrigin { get; set; } = string.Empty;

        [XmlElement("CustomerItemReferenceNumber")]
        public string CustomerItemReferenceNumber { get; set; } = string.Empty;

        public LasernetDispatchNoteBodyDispatchLine()
        {
        }
    }
}
