/*
 * Three number series identifiers, numbered from zero in declaration order.
 */
namespace LanriNia.Models.Helpers.NumberSeriesHelper.Enums;

public enum NumberSeriesName
{
    FictionalBoxID = 0,
    BlankShipmentNumber = 1,
    ShoppingFeed = 2
}
