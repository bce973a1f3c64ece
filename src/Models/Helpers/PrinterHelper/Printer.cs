/*
 * Printer record whose primary constructor parameters seed settable properties. Its Path and
 * LasernetPrinterBaseName feed LasernetDocument's Printer constructor, which stores them as the
 * UNC path and printer base name.
 */
namespace LanriNia.Models.Helpers.PrinterHelper;

public class Printer(int id, string name, string path, PrinterType type, string lasernetPrinterBaseName, string warehouseFSNumber, bool active, DateTime createdTimestamp)
{
    public int ID { get; set; } = id;
    public string Name { get; set; } = name;
    public string Path { get; set; } = path;
    public PrinterType Type { get; set; } = type;
    public string LasernetPrinterBaseName { get; set; } = lasernetPrinterBaseName;
    public string WarehouseFSNumber { get; set; } = warehouseFSNumber;
    public bool Active { get; set; } = active;
    public DateTime CreatedTimestamp { get; set; } = createdTimestamp;
}
