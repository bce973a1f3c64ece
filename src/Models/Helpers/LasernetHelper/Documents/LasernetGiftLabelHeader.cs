/*
 * Models a gift label's Header element for XmlSerializer: recipient and sender names, a message
 * and an item identifier. It also holds a Texts tree whose Names section carries the ToText and
 * FromText labels, marked for translation under the document name GiftLabel. Strings here have no
 * initial value, so unset ones are null and written as no element.
 */
using System.Xml.Serialization;
using LanriNia.Models.Helpers.LasernetHelper.Attributes;

namespace LanriNia.Models.Helpers.LasernetHelper.Documents
{
    [XmlRoot("Header")]
    [LasernetTranslatableDocument("GiftLabel")]
    public class LasernetGiftLabelHeader
    {
        [XmlElement("Names")]
        public LasernetGiftLabelHeaderNames? Names { get; set; }
        [XmlElement("Miscellaneous")]
        public LasernetGiftLabelHeaderMiscellaneous? Miscellaneous { get; set; }
        [XmlElement("Texts")]
        [LasernetTranslatableDocumentTextProperty]
        public LasernetGiftLabelHeaderTexts? Texts { get; set; }
    }

    [XmlRoot("Names")]
    public class LasernetGiftLabelHeaderNames
    {
        /// <summary>
        /// The C# names differ from the XML names: ToName and FromName travel as To and From
        /// elements.
        /// </summary>
        [XmlElement("To")]
        public string ToName { get; set; }
        [XmlElement("From")]
        public string FromName { get; set; }
    }

    [XmlRoot("Miscellaneous")]
    public class LasernetGiftLabelHeaderMiscellaneous
    {
        [XmlElement("Message")]
        public string Message { get; set; }
        [XmlElement("ItemIdentifier")]
        public string ItemIdentifier { get; set; }
    }

    /// <summary>
    /// No section attribute here; the translatable section is the nested Names class.
    /// </summary>
    [XmlRoot("Texts")]
    public class LasernetGiftLabelHeaderTexts
    {
        [XmlElement("Names")]
        public LasernetGiftLabelHeaderTextsNames? Names { get; set; }
    }


    [XmlRoot("Names")]
    [LasernetTranslatableDocumentSection("Names")]
    public class LasernetGiftLabelHeaderTextsNames
    {
        [XmlElement("ToText")]
        [LasernetTranslatableDocumentField("ToText")]
        public string ToText { get; set; }
        [XmlElement("FromText")]
        [LasernetTranslatableDocumentField("FromText")]
        public string FromText { get; set; }
    }
}
