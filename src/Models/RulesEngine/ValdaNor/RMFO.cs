/*
 * Three nullable strings: client state, country code and currency code.
 */
#nullable enable
namespace LanriNia.Models.RulesEngine.ValdaNor;

public class RMFO
{
    public string?     ClientState      { get; set; }
    public string?     CountryCode      { get; set; }
    public string?     CurrencyCode     { get; set; }
}
