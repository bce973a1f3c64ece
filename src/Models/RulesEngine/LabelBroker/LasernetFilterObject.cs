/*
 * Order attributes held as strings that all start empty rather than null, including the dropship
 * and gift-message flags.
 */
namespace LanriNia.Models.RulesEngine.LabelBroker;

public class LasernetFilterObject
{
    public string ClientState { get; set; } = string.Empty;
    public string Ordernumber { get; set; } = string.Empty;
    public string CustomerNumber { get; set; }= string.Empty;
    public string ReceiverCountryCode { get; set; } = string.Empty;
    public string IsDropshipOrder { get; set; } = string.Empty;
    public string HasGiftMessage { get; set; } = string.Empty;
}
