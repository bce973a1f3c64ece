// Example: a back-end program that reads its printers, takes the next box number and sends a
// dispatch note to the print server, through LanriNia. examples/run.sh starts what it needs.
using System.Data;
using LanriNia.Helpers;
using LanriNia.Models.Helpers.LasernetHelper;
using LanriNia.Models.Helpers.LasernetHelper.Documents;
using LanriNia.Models.Helpers.NumberSeriesHelper.Enums;
using LanriNia.Models.Helpers.PrinterHelper;
using LanriNia.Services.SQLServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

// Settings come only from environment variables; nothing is read from a settings file.
using var services = new ServiceCollection()
    .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddEnvironmentVariables().Build())
    .AddSQLServices()
    .BuildServiceProvider();
using var scope = services.CreateScope();
// GetRequiredService throws when no DatahubConn is registered, so a missing registration ends the
// program here, before the first query.
var datahub = scope.ServiceProvider.GetRequiredService<DatahubConn>();

// Only active printers are read, and only the three columns that the loop below prints by name.
var printers = datahub.GetDataTable("SELECT [Name], [Path], [Type] FROM [DatahubConfig].[Config].[Printers] WHERE [Active] = 1");
Console.WriteLine($"Active printers: {printers.Rows.Count}");
foreach (DataRow row in printers.Rows)
    Console.WriteLine($"  {row["Name"]} ({row["Type"]}) at {row["Path"]}");

var boxId = NumberSeriesHelper.GetNumberFormatted(NumberSeriesName.FictionalBoxID, autoIncrementNumberSeries: true);
Console.WriteLine($"Next box number: {boxId}");

// First throws when no printer is both active and of type Document, and then the dispatch note is
// never sent.
var printer = PrinterHelper.GetPrinters().First(p => p.Active && p.Type == PrinterType.Document);
var header = new LasernetDispatchNoteHeader
{
    References = new() { Ordernumber = "SO-1001", AccountNumber = "C-42" },
    ShipToAddress = new() { Name = "Jane Doe", Address1 = "Main Street 1", City = "Aarhus", Country = "DK" }
};
var written = LasernetHelper.CreateLasernetDocument(new LasernetDocument("DispatchNote", "", printer, header), LasernetInputFolder.WMS, boxId, testprint: true);
Console.WriteLine($"Dispatch note for {boxId} on {printer.Name}: {(written ? "written" : "failed")}");
// This lists every .xml file in the working folder, not only one this run wrote, so files left by
// earlier runs appear too.
foreach (var file in Directory.GetFiles(Environment.CurrentDirectory, "*.xml"))
    Console.WriteLine($"  {Path.GetFileName(file)}");
