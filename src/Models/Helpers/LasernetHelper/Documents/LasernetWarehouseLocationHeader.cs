/*
 * Models a warehouse location's Header element for XmlSerializer as five string elements with no
 * translation attributes. Unset strings are null, and XmlSerializer writes no element for them.
 */
using System.Xml.Serialization;

namespace LanriNia.Models.Helpers.LasernetHelper.Documents
{
    [XmlRoot("Header")]
    public class LasernetWarehouseLocationHeader
    {
        [XmlElement("LocationCode")]
        public string LocationCode { get; set; }
        [XmlElement("Hallway")]
        public string Hallway { get; set; }
        [XmlElement("Area")]
        public string Area { get; set; }
        [XmlElement("Shelf")]
        public string Shelf { get; set; }
        [XmlElement("Placement")]
        public string Placement { get; set; }
    }
}
