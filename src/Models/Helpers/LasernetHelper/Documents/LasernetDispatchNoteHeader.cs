/*
 * Defines the object tree that XmlSerializer maps to and from a dispatch note's Header element, in
 * two halves. The data half (References, three addresses, PackagingInformation, Footer,
 * Miscellaneous) carries order values. The Texts half mirrors most of those sections with label
 * strings and adds Comments, DispatchLines, Return and Footer label groups. Translation attributes
 * mark the root as the DispatchNote document, its Texts property as the text root, and each label
 * class and string as a named section and field. Dates are held as DateTime but travel as dotted
 * day.month.year text through string surrogate properties.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;
using LanriNia.Models.Helpers.LasernetHelper.Attributes;

namespace LanriNia.Models.Helpers.LasernetHelper.Documents
{
    /// <summary>
    /// "DispatchNote" becomes the attribute's DocumentName; because the attribute is not inherited,
    /// a subclass of this header carries no document name.
    /// </summary>
    [XmlRoot("Header")]
    [LasernetTranslatableDocument("DispatchNote")]
    public class LasernetDispatchNoteHeader
    {
        public LasernetDispatchNoteHeader()
        {
        }

        /// <summary>
        /// Every section property here is nullable. XmlSerializer writes no element for a null
        /// section and leaves it null when the element is absent on read, so check for null before
        /// reaching into a section.
        /// </summary>
        [XmlElement("References")]
        public LasernetDispatchNoteHeaderReferences? References { get; set; }
        [XmlElement("BillToAddress")]
        public LasernetDispatchNoteHeaderBillToAddress? BillToAddress { get; set; }
        [XmlElement("SellToAddress")]
        public LasernetDispatchNoteHeaderSellToAddress? SellToAddress { get; set; }
        [XmlElement("ShipToAddress")]
        public LasernetDispatchNoteHeaderShipToAddress? ShipToAddress { get; set; }
        [XmlElement("PackagingInformation")]
        public LasernetDispatchNoteHeaderPackagingInformation? PackagingInformation { get; set; }
        [XmlElement("Footer")]
        public LasernetDispatchNoteHeaderFooterInformation? Footer { get; set; }
        [XmlElement("Miscellaneous")]
        public LasernetDispatchNoteHeaderMiscellaneous? Miscellaneous { get; set; }
        /// <summary>
        /// Only this property carries the text-property marker. It separates the label tree under
        /// Texts from the order data in the sibling sections, even where both use the same element
        /// names, such as References or BillToAddress.
        /// </summary>
        [XmlElement("Texts")]
        [LasernetTranslatableDocumentTextProperty]
        public LasernetDispatchNoteHeaderTexts? Texts { get; set; }
    }

    /// <summary>
    /// String members start as empty strings rather than null. A freshly built section therefore
    /// writes every element, empty ones as empty tags, where XmlSerializer would drop a null
    /// string.
    /// </summary>
    [XmlRoot("References")]
    public class LasernetDispatchNoteHeaderReferences
    {
        [XmlElement("AccountNumber")]
        public string AccountNumber { get; set; } = string.Empty;
        [XmlElement("Ordernumber")]
        public string Ordernumber { get; set; } = string.Empty;
        [XmlElement("YourRef")]
        public string YourRef { get; set; } = string.Empty;
        [XmlElement("ExternalDocumentNumber")]
        public string ExternalDocumentNumber { get; set; } = string.Empty;
        [XmlElement("LogoUrl")]
        public string LogoUrl { get; set; } = string.Empty;
    }

    /// <summary>
    /// GLN appears in the bill-to, sell-to and ship-to sections; the sell-to section holds nothing
    /// else.
    /// </summary>
    [XmlRoot("BillToAddress")]
    public class LasernetDispatchNoteHeaderBillToAddress
    {
        [XmlElement("Name")]
        public string Name { get; set; } = string.Empty;
        [XmlElement("Address1")]
        public string Address1 { get; set; } = string.Empty;
        [XmlElement("Address2")]
        public string Address2 { get; set; } = string.Empty;
        [XmlElement("City")]
        public string City { get; set; } = string.Empty;
        [XmlElement("StateOrProvince")]
        public string StateOrProvince { get; set; } = string.Empty;
        [XmlElement("PostalCode")]
        public string PostalCode { get; set; } = string.Empty;
        [XmlElement("Country")]
        public string Country { get; set; } = string.Empty;
        [XmlElement("Phone")]
        public string Phone { get; set; } = string.Empty;
        [XmlElement("Email")]
        public string Email { get; set; } = string.Empty;
        [XmlElement("GLN")]
        public string GLN { get; set; } = string.Empty;
    }

    [XmlRoot("SellToAddress")]
    public class LasernetDispatchNoteHeaderSellToAddress
    {
        [XmlElement("GLN")]
        public string GLN { get; set; } = string.Empty;
    }

    /// <summary>
    /// Adds CompanyName, Contact and EmployeeID to the fields of the bill-to section.
    /// </summary>
    [XmlRoot("ShipToAddress")]
    public class LasernetDispatchNoteHeaderShipToAddress
    {
        [XmlElement("Name")]
        public string Name { get; set; } = string.Empty;
        [XmlElement("CompanyName")]
        public string CompanyName { get; set; } = string.Empty;
        [XmlElement("Address1")]
        public string Address1 { get; set; } = string.Empty;
        [XmlElement("Address2")]
        public string Address2 { get; set; } = string.Empty;
        [XmlElement("City")]
        public string City { get; set; } = string.Empty;
        [XmlElement("StateOrProvince")]
        public string StateOrProvince { get; set; } = string.Empty;
        [XmlElement("PostalCode")]
        public string PostalCode { get; set; } = string.Empty;
        [XmlElement("Country")]
        public string Country { get; set; } = string.Empty;
        [XmlElement("Phone")]
        public string Phone { get; set; } = string.Empty;
        [XmlElement("Email")]
        public string Email { get; set; } = string.Empty;
        [XmlElement("Contact")]
        public string Contact { get; set; } = string.Empty;
        [XmlElement("GLN")]
        public string GLN { get; set; } = string.Empty;
        [XmlElement("EmployeeID")]
        public string EmployeeID { get; set; } = string.Empty;
    }

    /// <summary>
    /// Each date is split into a serialised string property and an XmlIgnore DateTime property.
    /// XmlSerializer sees only the string, whose getter formats and whose setter parses the
    /// DateTime, so other code should read and write the DateTime members.
    /// </summary>
    [XmlRoot("PackagingInformation")]
    public class LasernetDispatchNoteHeaderPackagingInformation
    {
        public LasernetDispatchNoteHeaderPackagingInformation()
        {
        }

        /// <summary>
        /// Nullable numbers let a missing BoxAmount or TotalWeight element stay null on read
        /// instead of becoming zero.
        /// </summary>
        [XmlElement("BoxAmount")]
        public int? BoxAmount { get; set; }
        [XmlElement("TotalWeight")]
        public decimal? TotalWeight { get; set; }

        /// <summary>
        /// The same pattern must be used on both sides because ParseExact accepts only that exact
        /// shape: a two-digit day and month, a four-digit year, dot separators. A one-digit day or
        /// a slash separator fails to parse.
        /// </summary>
        [XmlElement("PackagingDate")]
        public string _PackagingDate
        {
            get
            {
                // Written and read in the invariant culture, so the text is day.month.year under
                // any current culture, and invalid text throws FormatException during
                // deserialisation.
                return this.PackagingDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            }
            // A parse failure here reaches the caller of XmlSerializer.Deserialize wrapped in an
            // InvalidOperationException. If the element is missing altogether, this setter never
            // runs and PackagingDate keeps its default, DateTime.MinValue.
            set
            {
                PackagingDate = DateTime.ParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Only the date survives a round trip. The getter drops any time of day, and ParseExact
        /// returns midnight with DateTimeKind.Unspecified. An unset value is written as
        /// DateTime.MinValue in dd.MM.yyyy form.
        /// </summary>
        [XmlIgnore()]
        public DateTime PackagingDate { get; set; }


        /// <summary>
        /// Same surrogate pattern as _PackagingDate, with the same format, culture and failure
        /// behaviour, backing OrderDate.
        /// </summary>
        [XmlElement("OrderDate")]
        public string _OrderDate
        {
            get
            {
                return this.OrderDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            }
            set
            {
                OrderDate = DateTime.ParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture);
            }
        }

        [XmlIgnore()]
        public DateTime OrderDate { get; set; }


        /// <summary>
        /// Backs DeliveryDate the same way. The Texts side has labels for the packaging and order
        /// dates but none for this one.
        /// </summary>
        [XmlElement("DeliveryDate")]
        public string _DeliveryDate
        {
            get
            {
                return this.DeliveryDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            }
            set
            {
                DeliveryDate = DateTime.ParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture);
            }
        }

        [XmlIgnore()]
        public DateTime DeliveryDate { get; set; }
    }


    /// <summary>
    /// Footer and Miscellaneous have no members: a non-null instance serialises as an empty
    /// element, and reading that element yields an empty object.
    /// </summary>
    [XmlRoot("Footer")]
    public class LasernetDispatchNoteHeaderFooterInformation
    {
        public LasernetDispatchNoteHeaderFooterInformation()
        {
        }
    }

    [XmlRoot("Miscellaneous")]
    public class LasernetDispatchNoteHeaderMiscellaneous
    {
        public LasernetDispatchNoteHeaderMiscellaneous()
        {
        }
    }

    /// <summary>
    /// Container for the label sections. It has no section attribute itself; each child class names
    /// its own section.
    /// </summary>
    [XmlRoot("Texts")]
    public class LasernetDispatchNoteHeaderTexts
    {
        public LasernetDispatchNoteHeaderTexts()
        {
        }

        [XmlElement("References")]
        public LasernetDispatchNoteHeaderTextsReferences? References { get; set; }
        [XmlElement("BillToAddress")]
        public LasernetDispatchNoteHeaderTextsBillToAddress? BillToAddress { get; set; }
        [XmlElement("ShipToAddress")]
        public LasernetDispatchNoteHeaderTextsShipToAddress? ShipToAddress { get; set; }
        [XmlElement("PackagingInformation")]
        public LasernetDispatchNoteHeaderTextsPackagingInformation? PackagingInformation { get; set; }
        /// <summary>
        /// With no XmlElement attribute, XmlSerializer names this element after the property,
        /// Return. The XmlRoot on its type applies only when that type is the root object, while
        /// its section attribute still gives the name ReturnInformation.
        /// </summary>
        public LasernetDispatchNoteHeaderTextsReturnInformation? Return { get; set; }
        [XmlElement("Miscellaneous")]
        public LasernetDispatchNoteHeaderTextsMiscellaneous? Miscellaneous { get; set; }
        [XmlElement("Comments")]
        public LasernetDispatchNoteHeaderTextsComments? Comments { get; set; }
        [XmlElement("DispatchLines")]
        public LasernetDispatchNoteHeaderTextsDispatchLines? DispatchLines { get; set; }
        [XmlElement("Footer")]
        public LasernetDispatchNoteHeaderTextsFooter? Footer { get; set; }
    }

    /// <summary>
    /// In the label classes the field attribute repeats the XML element name. HeaderText recurs in
    /// several sections, so a field is only unique together with its section name.
    /// </summary>
    [XmlRoot("References")]
    [LasernetTranslatableDocumentSection("References")]
    public class LasernetDispatchNoteHeaderTextsReferences
    {
        [XmlElement("HeaderText")]
        [LasernetTranslatableDocumentField("HeaderText")]
        public string HeaderText { get; set; } = string.Empty;
        [XmlElement("AccountNumberText")]
        [LasernetTranslatableDocumentField("AccountNumberText")]
        public string AccountNumberText { get; set; } = string.Empty;
        [XmlElement("OrdernumberText")]
        [LasernetTranslatableDocumentField("OrdernumberText")]
        public string OrdernumberText { get; set; } = string.Empty;
        [XmlElement("YourRefText")]
        [LasernetTranslatableDocumentField("YourRefText")]
        public string YourRefText { get; set; } = string.Empty;
        [XmlElement("ExternalDocumentNumberText")]
        [LasernetTranslatableDocumentField("ExternalDocumentNumberText")]
        public string ExternalDocumentNumberText { get; set; } = string.Empty;
    }

    [XmlRoot("BillToAddress")]
    [LasernetTranslatableDocumentSection("BillToAddress")]
    public class LasernetDispatchNoteHeaderTextsBillToAddress
    {
        [XmlElement("HeaderText")]
        [LasernetTranslatableDocumentField("HeaderText")]
        public string HeaderText { get; set; } = string.Empty;
    }

    [XmlRoot("ShipToAddress")]
    [LasernetTranslatableDocumentSection("ShipToAddress")]
    public class LasernetDispatchNoteHeaderTextsShipToAddress
    {
        [XmlElement("HeaderText")]
        [LasernetTranslatableDocumentField("HeaderText")]
        public string HeaderText { get; set; } = string.Empty;
    }

    [XmlRoot("PackagingInformation")]
    [LasernetTranslatableDocumentSection("PackagingInformation")]
    public class LasernetDispatchNoteHeaderTextsPackagingInformation
    {
        [XmlElement("PackagingDateText")]
        [LasernetTranslatableDocumentField("PackagingDateText")]
        public string PackagingDateText { get; set; } = string.Empty;
        [XmlElement("OrderDateText")]
        [LasernetTranslatableDocumentField("OrderDateText")]
        public string OrderDateText { get; set; } = string.Empty;
    }

    [XmlRoot("ReturnInformation")]
    [LasernetTranslatableDocumentSection("ReturnInformation")]
    public class LasernetDispatchNoteHeaderTextsReturnInformation
    {
        [XmlElement("ReturnText1")]
        [LasernetTranslatableDocumentField("ReturnText1")]
        public string ReturnText1 { get; set; } = string.Empty;
        [XmlElement("ReturnText2")]
        [LasernetTranslatableDocumentField("ReturnText2")]
        public string ReturnText2 { get; set; } = string.Empty;
        [XmlElement("ReturnText3")]
        [LasernetTranslatableDocumentField("ReturnText3")]
        public string ReturnText3 { get; set; } = string.Empty;
    }

    [XmlRoot("Miscellaneous")]
    [LasernetTranslatableDocumentSection("Miscellaneous")]
    public class LasernetDispatchNoteHeaderTextsMiscellaneous
    {
        [XmlElement("PageHeadingText")]
        [LasernetTranslatableDocumentField("PageHeadingText")]
        public string PageHeadingText { get; set; } = string.Empty;
    }

    /// <summary>
    /// Sections nest: Comments holds the SubstitutionComment section and DispatchLines holds the
    /// Header section, so one section can sit inside another.
    /// </summary>
    [XmlRoot("Comments")]
    [LasernetTranslatableDocumentSection("Comments")]
    public class LasernetDispatchNoteHeaderTextsComments
    {
        public LasernetDispatchNoteHeaderTextsComments()
        {
        }

        [XmlElement("SubstitutionComment")]
        public LasernetDispatchNoteHeaderTextsCommentsSubstitutionComment? SubstitutionComment { get; set; }
    }

    [XmlRoot("SubstitutionComment")]
    [LasernetTranslatableDocumentSection("SubstitutionComment")]
    public class LasernetDispatchNoteHeaderTextsCommentsSubstitutionComment
    {
        /// <summary>
        /// Without an XmlElement attribute, the element name defaults to the property name,
        /// HeaderText, which matches the field name.
        /// </summary>
        [LasernetTranslatableDocumentField("HeaderText")]
        public string HeaderText { get; set; } = string.Empty;
    }

    [XmlRoot("DispatchLines")]
    [LasernetTranslatableDocumentSection("DispatchLines")]
    public class LasernetDispatchNoteHeaderTextsDispatchLines
    {
        public LasernetDispatchNoteHeaderTextsDispatchLines()
        {
        }

        [XmlElement("Header")]
        public LasernetDispatchNoteHeaderTextsDispatchLinesHeader? Header { get; set; }
    }

    /// <summary>
    /// The fields pair with the body's DispatchLine elements by name plus "Text", for example
    /// ItemnumberText with Itemnumber. The body has more line elements than are labelled here.
    /// </summary>
    [XmlRoot("Header")]
    [LasernetTranslatableDocumentSection("Header")]
    public class LasernetDispatchNoteHeaderTextsDispatchLinesHeader
    {
        [XmlElement("ItemnumberText")]
        [LasernetTranslatableDocumentField("ItemnumberText")]
        public string ItemnumberText { get; set; } = string.Empty;
        [XmlElement("DescriptionText")]
        [LasernetTranslatableDocumentField("DescriptionText")]
        public string DescriptionText { get; set; } = string.Empty;
        [XmlElement("QuantityConfirmedText")]
        [LasernetTranslatableDocumentField("QuantityConfirmedText")]
        public string QuantityConfirmedText { get; set; } = string.Empty;
        [XmlElement("QuantityRemainingText")]
        [LasernetTranslatableDocumentField("QuantityRemainingText")]
        public string QuantityRemainingText { get; set; } = string.Empty;
        [XmlElement("QuantityOrderedText")]
        [LasernetTranslatableDocumentField("QuantityOrderedText")]
        public string QuantityOrderedText { get; set; } = string.Empty;
        [XmlElement("PackagingUnitText")]
        [LasernetTranslatableDocumentField("PackagingUnitText")]
        public string PackagingUnitText { get; set; } = string.Empty;
        [XmlElement("WeightText")]
        [LasernetTranslatableDocumentField("WeightText")]
        public string WeightText { get; set; } = string.Empty;
        [XmlElement("TotalWeightText")]
        [LasernetTranslatableDocumentField("TotalWeightText")]
        public string TotalWeightText { get; set; } = string.Empty;
    }
    /// <summary>
    /// The company details are translatable label fields in the Texts tree; the data-side Footer
    /// class has no members.
    /// </summary>
    [XmlRoot("Footer")]
    [LasernetTranslatableDocumentSection("Footer")]
    public class LasernetDispatchNoteHeaderTextsFooter
    {
        [XmlElement("CompanyName")]
        [LasernetTranslatableDocumentField("CompanyName")]
        public string CompanyName { get; set; } = string.Empty;
        [XmlElement("CompanyAddress1")]
        [LasernetTranslatableDocumentField("CompanyAddress1")]
        public string CompanyAddress1 { get; set; } = string.Empty;
        [XmlElement("CompanyAddress2")]
        [LasernetTranslatableDocumentField("CompanyAddress2")]
        public string CompanyAddress2 { get; set; } = string.Empty;
        [XmlElement("CompanyCity")]
        [LasernetTranslatableDocumentField("CompanyCity")]
        public string CompanyCity { get; set; } = string.Empty;
        [XmlElement("CompanyPostalCode")]
        [LasernetTranslatableDocumentField("CompanyPostalCode")]
        public string CompanyPostalCode { get; set; } = string.Empty;
        [XmlElement("CompanyCountry")]
        [LasernetTranslatableDocumentField("CompanyCountry")]
        public string CompanyCountry { get; set; } = string.Empty;
        [XmlElement("CompanyPhone")]
        [LasernetTranslatableDocumentField("CompanyPhone")]
        public string CompanyPhone { get; set; } = string.Empty;
    }
}
