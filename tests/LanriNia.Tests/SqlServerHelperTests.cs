/*
 * Tests the SQL Server helpers for order state, number series, printers, mail entries, document
 * output and translations. Each test empties and fills the tables it uses, so results don't depend
 * on test order. Query and Execute run SqlHelper on the Datahub connection. One test swaps the
 * current directory and culture and restores both in a finally block. Another loads a fresh copy
 * of the library so a changed connection string is read.
 */
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Xml.Serialization;
using LanriNia.Helpers;
using LanriNia.Models.Helpers.LasernetHelper;
using LanriNia.Models.Helpers.LasernetHelper.Documents;
using LanriNia.Models.Helpers.NumberSeriesHelper.Enums;
using LanriNia.Models.Helpers.PrinterHelper;

namespace LanriNia.Tests;

/// <summary>The helpers over the schema in src/Sql, against the SQL Server stand-in.</summary>
public class SqlServerHelperTests
{
    /// <summary>
    /// Each call takes a connection from ConnectionManager and passes the parameters to the helper
    /// as a list.
    /// </summary>
    private static DataTable Query(string sql, params SqlParameter[] parameters) =>
        SqlHelper.GetDataTableMsSql(sql, ConnectionManager.GetDatahubConnection(), parameters.ToList());

    private static void Execute(string sql, params SqlParameter[] parameters) =>
        SqlHelper.ExecuteNonQueryMsSql(sql, ConnectionManager.GetDatahubConnection(), parameters.ToList());

    [Fact]
    public void ClientStateIsFoundByEitherOrderNumber()
    {
        Execute("DELETE FROM [CCBrokerCollection].[msgbroker].[OrderNumberMapping]");
        // Each row maps two order numbers to a state; the lookups below find the AP-1 row by
        // either number.
        Execute("INSERT INTO [CCBrokerCollection].[msgbroker].[OrderNumberMapping] VALUES ('AP-1', 'SO-1', 'Picked'), ('AP-3', 'SO-3', NULL)");
        var helper = new ClientStateHelper();
        Assert.Equal("Picked", helper.GetClientStateByOrdernumber("AP-1"));
        Assert.Equal("Picked", helper.GetClientStateByOrdernumber("SO-1"));
        // An unknown number gives null, and so does a row whose state is NULL.
        Assert.Null(helper.GetClientStateByOrdernumber("SO-2"));
        Assert.Null(helper.GetClientStateByOrdernumber("SO-3"));

        // Each lookup gives its connection back, so more lookups than the pool holds all answer.
        var smallPool = Environment.GetEnvironmentVariable("Datahub-Master-ConnectionString") + ";Max Pool Size=2;Connect Timeout=3";
        TestSetup.WithEnvironment("Datahub-Master-ConnectionString", smallPool, () =>
        {
            // Created from a fresh library copy so the smaller connection string is read; dynamic
            // is needed because the type comes from that copy, not the compiled reference.
            dynamic freshHelper = Activator.CreateInstance(TestSetup.FreshLibrary().GetType("LanriNia.Helpers.ClientStateHelper", throwOnError: true)!)!;
            for (var i = 0; i < 5; i++) Assert.Equal("Picked", (string)freshHelper.GetClientStateByOrdernumber("AP-1"));
        });
    }

    [Fact]
    public void NumberSeriesGivesTheNextNumberAndIncrementsOnRequest()
    {
        Execute("DELETE FROM [DatahubConfig].[Config].[NumberSeries]");
        // Both series start at a stored value of 41.
        Execute("INSERT INTO [DatahubConfig].[Config].[NumberSeries] VALUES ('FictionalBoxID', 41), ('BlankShipmentNumber', 41)");

        // By default the returned value is the stored value plus one (41 gives 42), while the
        // table keeps 41, as the next line shows.
        Assert.Equal(42, NumberSeriesHelper.GetNumber(NumberSeriesName.FictionalBoxID));
        Assert.Equal(41, NumberSeriesHelper.GetNumber(NumberSeriesName.FictionalBoxID, autoIncrementOutput: false));
        // autoIncrementNumberSeries writes the increment to the table, so 42 is stored and
        // formatted as "F" plus nine digits.
        Assert.Equal("F000000042", NumberSeriesHelper.GetNumberFormatted(NumberSeriesName.FictionalBoxID, autoIncrementNumberSeries: true));
        Assert.Equal(42, NumberSeriesHelper.GetNumber(NumberSeriesName.FictionalBoxID, autoIncrementOutput: false));
        // Callers taking numbers at the same time each get their own.
        var taken = new System.Collections.Concurrent.ConcurrentBag<int>();
        // Eight parallel takers starting from a stored 42 must get 43 to 50 with no repeats.
        Parallel.For(0, 8, _ => taken.Add(NumberSeriesHelper.GetNumber(NumberSeriesName.FictionalBoxID, autoIncrementNumberSeries: true)));
        Assert.Equal(Enumerable.Range(43, 8), taken.Order());
        // Stores 42; reading without the output increment then formats it as "BSN" plus ten
        // digits.
        NumberSeriesHelper.IncrementNumber(NumberSeriesName.BlankShipmentNumber);
        Assert.Equal("BSN0000000042", NumberSeriesHelper.GetNumberFormatted(NumberSeriesName.BlankShipmentNumber, autoIncrementOutput: false));
        // ShoppingFeed has no format, and with no row in the table GetNumber fails with
        // IndexOutOfRangeException.
        Assert.Throws<NotImplementedException>(() => NumberSeriesHelper.GetNumberFormatted(NumberSeriesName.ShoppingFeed));
        Assert.Throws<IndexOutOfRangeException>(() => NumberSeriesHelper.GetNumber(NumberSeriesName.ShoppingFeed));
    }

    [Fact]
    public void PrintersAndBelreNixAreRead()
    {
        var created = new DateTime(2026, 1, 2, 3, 4, 5);
        Execute("DELETE FROM [DatahubConfig].[Config].[Printers]");
        Execute("DELETE FROM [DatahubConfig].[Config].[BelreNix]");
        // Verbatim strings keep the UNC backslashes as written; the timestamp goes in as a
        // parameter, so the read-back equals it exactly.
        Execute(@"INSERT INTO [DatahubConfig].[Config].[Printers] VALUES (1, 'Pack 1', '\\print\pack1', 'Label', 'PACK1', 'FS01', 1, @created),
                  (2, 'Office', '\\print\office', 'Document', 'OFFICE', 'FS02', 0, @created)", new SqlParameter("@created", created));
        Execute(@"INSERT INTO [DatahubConfig].[Config].[BelreNix] VALUES ('P1', '\\print\p1'), ('P2', NULL)");

        // Sorted by ID here so the tuple comparison does not depend on the helper's row order.
        var printers = PrinterHelper.GetPrinters().OrderBy(p => p.ID).ToList();
        Assert.Equal(new[] { (1, "Pack 1", PrinterType.Label, true), (2, "Office", PrinterType.Document, false) },
            printers.Select(p => (p.ID, p.Name, p.Type, p.Active)));
        Assert.Equal((@"\\print\pack1", "PACK1", "FS01", created), (printers[0].Path, printers[0].LasernetPrinterBaseName, printers[0].WarehouseFSNumber, printers[0].CreatedTimestamp));

        Assert.Equal(2, PrinterHelper.GetBelreNix().Rows.Count);
        // Filtering takes a column name and a value; an empty value returns every row, as the
        // count of 2 below shows.
        var filtered = PrinterHelper.GetBelreNix("PrinterSFnumber", "P1");
        Assert.Equal(@"\\print\p1", Assert.Single(filtered.Rows.Cast<DataRow>())["PrinterPath"]);
        Assert.Equal(2, PrinterHelper.GetBelreNix("PrinterSFnumber", "").Rows.Count);
        Assert.Equal(@"\\print\p1", PrinterHelper.GetPrinterUNCPath("P1"));
        // A NULL path and an unknown printer both give an empty string, not null.
        Assert.Equal("", PrinterHelper.GetPrinterUNCPath("P2"));
        Assert.Equal("", PrinterHelper.GetPrinterUNCPath("P9"));
    }

    [Fact]
    public void MailEntriesAreNewestFirstLimitedAndFilteredBySender()
    {
        Execute("DELETE FROM [AlleVik].[Mandrill].[invoice_activity]");
        var day = new DateTime(2026, 5, 1);
        // Dates rise with id, so newest first means descending id.
        foreach (var (id, sender) in new[] { (1, "a@shop.example"), (2, "b@other.example"), (3, "c@shop.example") })
        {
            Execute(@"INSERT INTO [AlleVik].[Mandrill].[invoice_activity] ([id], [date], [email_address], [sender], [subject], [status], [opens], [clicks])
                      VALUES (@id, @date, 'to@customer.example', @sender, 'Invoice', 'sent', 0, 0)",
                new SqlParameter("@id", id), new SqlParameter("@date", day.AddDays(id)), new SqlParameter("@sender", sender));
        }

        // A limit of 2 keeps the two newest rows, ids 3 and 2.
        Assert.Equal(new[] { 3, 2 }, MailManager.GetMailEntries(2).AsEnumerable().Select(r => r.Field<int>("id")));
        // The sender filter works as a LIKE pattern: the leading % matches ids 1 and 3, while the
        // bare domain without a wildcard matches nothing.
        Assert.Equal(new[] { 3, 1 }, MailManager.GetMailEntriesBySender("%@shop.example").AsEnumerable().Select(r => r.Field<int>("id")));
        Assert.Empty(MailManager.GetMailEntriesBySender("shop.example").Rows);
    }

    [Fact]
    public void DispatchNoteIsWrittenToPrintAndBackupFoldersAndLogged()
    {
        Execute("DELETE FROM [ValsaTor].[consignment].[DocumentLog]");
        Execute("DELETE FROM [ValsaTor].[consignment].[DocumentErrorLog]");
        var folder = Directory.CreateTempSubdirectory().FullName;
        var previous = Environment.CurrentDirectory;
        var culture = CultureInfo.CurrentCulture;
        // The output paths use backslashes, which are ordinary characters on Linux, so each whole
        // path becomes one file name in the current directory; a temp folder collects them.
        Environment.CurrentDirectory = folder;
        try
        {
            var printer = new Printer(1, "Pack 1", @"\\print\pack1", PrinterType.Document, "PACK1", "FS01", true, DateTime.Now);
            var dates = (new DateTime(2024, 3, 13), new DateTime(2024, 3, 5), new DateTime(2024, 3, 14));
            var header = new LasernetDispatchNoteHeader { References = new() { Ordernumber = "SO-77" },
                PackagingInformation = new() { PackagingDate = dates.Item1, OrderDate = dates.Item2, DeliveryDate = dates.Item3 } };
            // A complete document succeeds and adds one row to DocumentLog.
            Assert.True(LasernetHelper.CreateLasernetDocument(new LasernetDocument("DispatchNote", "Standard", printer, header), LasernetInputFolder.WMS, "SO-77"));
            // A null header with an empty subtype makes the call return false instead of throwing,
            // and the identifier goes to DocumentErrorLog.
            Assert.False(LasernetHelper.CreateLasernetDocument(new LasernetDocument("DispatchNote", "", printer, null!), LasernetInputFolder.BC, "SO-78", testprint: true));

            var files = Directory.GetFiles(folder).Select(Path.GetFileName).ToList();
            // Exactly two files: the print copy and the backup copy of SO-77; the failed document
            // writes none.
            Assert.Equal(2, files.Count);
            Assert.Contains(files, f => f!.StartsWith(@"\\printserver.example\Incoming\WMS\PROD\DispatchNote_Standard_SO-77_"));
            Assert.Contains(files, f => f!.StartsWith(@"\\fileserver.example\shared\IT\Backup\LasernetDocuments\WMS\PROD\DispatchNote\Standard\DispatchNote_Standard_SO-77_"));
            // Reads whichever file GetFiles lists first, so both copies must hold this XML.
            var xml = File.ReadAllText(Path.Combine(folder, files[0]!));
            Assert.Contains("<Ordernumber>SO-77</Ordernumber>", xml);
            Assert.Contains("<PrinterBaseName>PACK1</PrinterBaseName>", xml);
            // The day-first dates read back as written under a month-first culture.
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            using (var file = File.OpenRead(Path.Combine(folder, files[0]!)))
            {
                // The concrete header type is passed as an extra type so the serializer can read
                // back the header element.
                var read = (LasernetDispatchNoteHeader)((LasernetDocument)new XmlSerializer(typeof(LasernetDocument), new[] { typeof(LasernetDispatchNoteHeader) }).Deserialize(file)!).Header;
                // If the day-first dates were reread month first, day 13 would be an invalid month
                // and day 5 would swap places with month 3.
                Assert.Equal(dates, (read.PackagingInformation!.PackagingDate, read.PackagingInformation.OrderDate, read.PackagingInformation.DeliveryDate));
            }

            var log = Assert.Single(Query("SELECT * FROM [ValsaTor].[consignment].[DocumentLog]").Rows.Cast<DataRow>());
            // Columns come back as the raw column values, so the tuple compares strings and a
            // boolean.
            Assert.Equal(("SO-77", "DispatchNote", "Standard", false), (log["Identifier"], log["DocumentType"], log["DocumentSubType"], log["TestPrint"]));
            Assert.StartsWith("DispatchNote_Standard_SO-77_", (string)log["Filename"]);
            var error = Assert.Single(Query("SELECT * FROM [ValsaTor].[consignment].[DocumentErrorLog]").Rows.Cast<DataRow>());
            Assert.Equal("SO-78", error["Identifier"]);

            // Documents of the same types share one serializer instead of each building an assembly.
            var generated = AppDomain.CurrentDomain.GetAssemblies().Count(assembly => assembly.IsDynamic);
            Assert.True(LasernetHelper.CreateLasernetDocument(new LasernetDocument("DispatchNote", "Standard", printer, header), LasernetInputFolder.WMS, "SO-79"));
            Assert.Equal(generated, AppDomain.CurrentDomain.GetAssemblies().Count(assembly => assembly.IsDynamic));
        }
        finally
        {
            // Restored in finally so a failed assertion cannot leave other tests in the temp
            // folder or under en-US.
            Environment.CurrentDirectory = previous;
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task TranslationsAreReadNestedAndAppliedToADispatchNote()
    {
        Execute("DELETE FROM [MiraRix].[ShipmentDocument].[vFieldTexts]");
        // Both language codes map to Lasernet's "da"; ordered by LanguageCode, the nested section
        // "DispatchLines/Header" comes before its top-level section "DispatchLines".
        Execute(@"INSERT INTO [MiraRix].[ShipmentDocument].[vFieldTexts] VALUES
                  ('DispatchNote', NULL, 'da', 'DA', 'DispatchLines/Header', 'ItemnumberText', 'Varenr.'),
                  ('DispatchNote', NULL, 'da', 'DK', 'DispatchLines', 'Unknown', 'top'),
                  ('DispatchNote', NULL, 'da', 'DK', 'References', 'OrdernumberText', 'Ordrenummer'),
                  ('DispatchNote', NULL, 'en', 'EN', 'References', 'OrdernumberText', 'Order number'),
                  ('GiftLabel', 'Small', 'da', 'DA', 'Texts', 'Greeting', 'Hej')");

        // Keys join document type and subtype with an underscore; a NULL subtype leaves a trailing
        // underscore.
        var translations = await LasernetHelper.GetTranslations();
        Assert.Equal(new[] { "DispatchNote_", "GiftLabel_Small" }, translations.Keys.OrderBy(k => k));
        // Sections are grouped by the Lasernet language, so the DA and DK rows merge under "da"
        // and the English row stays out.
        var danish = translations["DispatchNote_"].Sections["da"];
        var lines = danish.Single(s => s.SectionName == "DispatchLines");
        Assert.Equal("top", Assert.Single(lines.Fields).Text);
        // The "DispatchLines/Header" row becomes a nested section of DispatchLines even though it
        // is read before its parent.
        Assert.Equal("Varenr.", Assert.Single(Assert.Single(lines.NestedSections).Fields).Text);

        var header = new LasernetDispatchNoteHeader();
        await LasernetHelper.TranslateDocument(header, await LasernetHelper.GetTranslatableDocument(typeof(LasernetDispatchNoteHeader)), danish);
        // Sections read from the database translate the header just as hand-built ones do.
        Assert.Equal(("Ordrenummer", "Varenr."), (header.Texts!.References!.OrdernumberText, header.Texts.DispatchLines!.Header!.ItemnumberText));
    }
}
