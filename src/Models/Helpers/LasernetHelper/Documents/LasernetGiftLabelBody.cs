/*
 * Empty Body element for a gift label; an instance serialises as an empty element.
 */
using System.Xml.Serialization;

namespace LanriNia.Models.Helpers.LasernetHelper.Documents
{
    [XmlRoot("Body")]
    public class LasernetGiftLabelBody
    {
        public LasernetGiftLabelBody()
        {
        }
    }
}
