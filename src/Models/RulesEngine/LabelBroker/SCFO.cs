#nullable enable
namespace LanriNia.Models.RulesEngine.LabelBroker;

public class SCFO
{
    public string?     CarrierCode      { get; set; }
    public string?     CountryCode      { get; set; }
    public string?     PostalCode       { get; set; }
    /// <summary>
    /// Numeric form of PostalCode; null when not set.
    /// </summary>
    public decimal?    PostalCodeAsNumber { get; set; }
}
