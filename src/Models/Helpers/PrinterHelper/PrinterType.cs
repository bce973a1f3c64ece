/*
 * Three printer kinds; Label is zero and so the default value.
 */
namespace LanriNia.Models.Helpers.PrinterHelper;

public enum PrinterType
{
    Label = 0,
    Document = 1,
    GiftLabel = 2
}
