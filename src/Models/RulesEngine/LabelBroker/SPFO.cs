/*
 * Carrier code, calculated sorting code and packaging type, plus a non-nullable WeightThreshold
 * that starts at 0.
 */
#nullable enable
namespace LanriNia.Models.RulesEngine.LabelBroker;

public class SPFO
{
    public string?     CarrierCode               { get; set; }
    public string?     CalculatedSortingCode     { get; set; }
    public string?     PackagingType             { get; set; }
    public decimal     WeightThreshold           { get; set; }
}
