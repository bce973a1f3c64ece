/*
 * Data holder describing an order by delivery type and sub-type, BC instance, dropship flag,
 * country, client alias, municipality and customer segment. Each property carries a
 * DescriptionAttribute with example values, and ToString prints them all on one line.
 */
using System.ComponentModel;

namespace LanriNia.Models.ApportPrio
{
    public class PrioOrder
    {
        [Description("Delivery type of the order, e.g. PDK_BulkSplit")]
        public string DeliveryType { get; set; } = string.Empty;
        [Description("Delivery sub-type of the order, e.g. PDK_BulkSplit_SubType")]
        public string DeliverySubType { get; set; } = string.Empty;
        [Description("BC instance of the order, e.g. ProductionSalesDK etc.")]
        public string BCInstance { get; set; } = string.Empty;
        [Description("Indicates if the order is a dropship order")]
        public bool DropshipCustomer { get; set; }
        [Description("Country code of the order, e.g. DK, NO, SE etc.")]
        public string CountryCode { get; set; } = string.Empty;
        [Description("Client alias of the order")]
        public string KlientAlias { get; set; } = string.Empty;
        [Description("Municipality code of the customer on the order")]
        public string Municipality { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to B2G when not set, unlike SubSegment, which stays null.
        /// </summary>
        [Description("Customer segment of the order, e.g. B2C, B2B, B2G")]
        public Segment Segment { get; set; } = Segment.B2G;
        [Description("Customer sub-segment of the order, e.g. NEWB2GCUSTOMERS, TWENTYFOURHRSCAREFACILITYADULTSANDELDERLY")]
        public SubSegment? SubSegment { get; set; }

        /// <summary>
        /// Lists all nine properties; a null SubSegment prints as nothing after "SubSegment: ".
        /// </summary>
        public override string ToString()
        {
            return $"DeliveryType: {DeliveryType}, DeliverySubType: {DeliverySubType}, BCInstance: {BCInstance}, DropshipCustomer: {DropshipCustomer}, CountryCode: {CountryCode}, KlientAlias: {KlientAlias}, Municipality: {Municipality}, Segment: {Segment}, SubSegment: {SubSegment}";
        }
    }
}
