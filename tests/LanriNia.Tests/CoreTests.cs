/*
 * Unit tests for the core helpers and models: enum descriptions, string cutting, DataTable
 * conversion, the instance and static caches, logging events, and how the ApportPrio and
 * rules-engine models order and compare. None of them needs an outside service. The cache and
 * LasernetBucket tests sleep, so they depend on real time passing.
 */
using System.ComponentModel;
using System.Data;
using LanriNia.Helpers;
using LanriNia.Logging.EventCategories;
using LanriNia.Logging.Events;
using LanriNia.Models.ApportPrio;
using LanriNia.Models.RulesEngine.LabelBroker;
using LanriNia.Services;

namespace LanriNia.Tests;

public class CoreTests
{
    /// <summary>
    /// Blue has a Description attribute and Red has none, so both the attribute path and the
    /// fallback to the member name can be tested.
    /// </summary>
    private enum Shade { [Description("Light blue")] Blue, Red }

    /// <summary>
    /// One property each of int, string, nullable DateTime and enum, to cover the conversions in
    /// both directions.
    /// </summary>
    private class Row
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public DateTime? When { get; set; }
        public Shade Shade { get; set; }
    }

    [Fact]
    public void EnumDescriptionsFallBackToTheName()
    {
        Assert.Equal("Unknown - Should never happen", EnumHelper.GetDescription(Segment.Unknown));
        Assert.Equal("Light blue", EnumHelper.GetDescription<Shade>("Blue"));
        Assert.Equal("Red", EnumHelper.GetDescription((object)Shade.Red));
        // The extension method gives the same description text as EnumHelper does.
        Assert.Equal("09 : New B2G Customers", SubSegment.NEWB2GCUSTOMERS.ToDescriptionString());
        Assert.Equal("Red", Shade.Red.ToDescriptionString());
        // A name that is not a member throws instead of falling back.
        Assert.ThrowsAny<Exception>(() => EnumHelper.GetDescription(typeof(Shade), "Green"));
    }

    [Fact]
    public void StringExtensionsCutAndMarkTheCut()
    {
        Assert.Equal("abc", "abcdef".Left(3));
        // A count longer than the string returns the whole string.
        Assert.Equal("ab", "ab".Left(5));
        Assert.Equal("ef", "abcdef".Right(2));
        // The ellipsis is added after the kept part, and only when something was cut off, as the
        // unchanged "abc" below shows.
        Assert.Equal("abc...", "abcdef".LeftEllipses(3));
        Assert.Equal("ef...", "abcdef".RightEllipses(2));
        Assert.Equal("abc", "abc".LeftEllipses(3));
    }

    [Fact]
    public void DataTableRoundTripConvertsSkipsNullsAndBadCells()
    {
        var when = new DateTime(2026, 3, 3, 14, 5, 9);
        var table = new[] { new Row { Id = 1, Name = "a", When = when, Shade = Shade.Red } }.ToDataTable();
        // The column takes DateTime rather than DateTime?, since DataTable columns do not hold
        // Nullable types.
        Assert.Equal(typeof(DateTime), table.Columns["When"]!.DataType);

        var loose = new DataTable();
        loose.Columns.Add("ID", typeof(string));
        loose.Columns.Add("name", typeof(string));
        loose.Columns.Add("When", typeof(string));
        loose.Columns.Add("Shade", typeof(string));
        // The column names differ in case from the properties, and every cell is a string,
        // including the lower-case "blue". Parsing has to match names and enum values without
        // regard to case and convert each cell.
        loose.Rows.Add("7", "b", "2026-03-03T14:05:09", "blue");
        // Every cell here is bad: an id that is not a number, a DBNull name and a blank date. Each
        // one is skipped, so the properties keep their defaults.
        loose.Rows.Add("x", DBNull.Value, " ", "Red");

        var rows = table.ParseDataTable<Row>().Concat(loose.ParseDataTable<Row>()).ToList();
        Assert.Equal((1, "a", when, Shade.Red), (rows[0].Id, rows[0].Name, rows[0].When!.Value, rows[0].Shade));
        // "7" becomes 7, "blue" becomes Shade.Blue, and the ISO text gives the same DateTime as
        // when.
        Assert.Equal((7, "b", when, Shade.Blue), (rows[1].Id, rows[1].Name, rows[1].When!.Value, rows[1].Shade));
        // Id keeps 0, Name keeps the "" from its initializer and When stays null.
        Assert.Equal((0, "", (DateTime?)null), (rows[2].Id, rows[2].Name, rows[2].When));
    }

    [Fact]
    public void CacheServiceExpiresAndNotifies()
    {
        var cache = new CacheService();
        var changed = new List<string>();
        cache.OnChanged += changed.Add;

        // ttl is in seconds, as the 1.3 second sleep below shows by letting this entry expire.
        Assert.True(cache.InsertValue("short", 1, ttl: 1));
        Assert.True(cache.InsertValue("long", "kept"));
        Assert.True(cache.TryGetValue("short", out var value));
        Assert.Equal(1, value);
        Thread.Sleep(1300);
        Assert.False(cache.TryGetValue("short", out value));
        // A miss sets the out value to null.
        Assert.Null(value);
        Assert.Equal("kept", cache.GetValue("long"));
        Assert.True(cache.RemoveValue("long"));
        Assert.Null(cache.GetValue("long"));
        // One notice for each insert and one for the removal. The expiry of "short" adds none,
        // which is why "long" appears twice.
        Assert.Equal(new[] { "short", "long", "long" }, changed);
    }

    [Fact]
    public void CacheHelperNeedsInitialize()
    {
        // Before Initialize, a read throws the base Exception type, which Assert.Throws checks
        // exactly.
        Assert.Throws<Exception>(() => CacheHelper.GetValue("k"));
        CacheHelper.Initialize();
        Assert.True(CacheHelper.PutValue("k", "v"));
        Assert.Equal("v", CacheHelper.GetValue("k"));
        Assert.True(CacheHelper.TryGetValue("k", out var value));
        Assert.Equal("v", value);
        Assert.False(CacheHelper.TryGetValue("missing", out value));
    }

    [Fact]
    public void LoggingEventsCarryTheirData()
    {
        var byTuples = new LoggingEventBase("e", ("a", "1"), ("a", "2"), ("b", "3"));
        // A repeated key keeps its last value, so "a" maps to "2".
        Assert.Equal(new Dictionary<string, string> { ["a"] = "2", ["b"] = "3" }, byTuples.EventData);
        // A null dictionary gives an empty EventData, not null.
        Assert.Empty(new LoggingEventBase("e", (Dictionary<string, string>)null!).EventData);

        var flow = new LoggingEventOrderFlow("Packed", OrderFlowEventCategoryEnum.PackingDone, "SO1", "42", true, "late");
        Assert.Equal("Packed", flow.EventName);
        Assert.Equal("OrderFlow", flow.EventData["EventType"]);
        Assert.Equal("PackingDone", flow.EventData["CurrentOrderFlowStep"]);
        // The flag is stored through bool formatting as "True", and the enum step under its member
        // name.
        Assert.Equal(("SO1", "42", "True", "late"), (flow.EventData["OrderNum"], flow.EventData["OrderId"], flow.EventData["Error"], flow.EventData["Message"]));
    }

    [Fact]
    public void ApportPrioModelsOrderByTheirRulesAndEqualById()
    {
        var low = new PriorityBucket { Prio = 1 };
        var high = new PriorityBucket { Prio = 5 };
        // This bucket shares low's Id but has a different Prio. Equality goes by Id while sorting
        // goes by Prio.
        var sameAsLow = new PriorityBucket { Id = low.Id, Prio = 9 };
        var buckets = new List<PriorityBucket> { high, low };
        buckets.Sort();
        Assert.Equal(new[] { low, high }, buckets);
        Assert.True(low < high && high >= low);
        Assert.True(low.Equals(sameAsLow));
        // Every instance sorts after null.
        Assert.Equal(1, low.CompareTo(null));

        var older = new MaxWeightBucket { Created = new DateTime(2026, 1, 1) };
        var newer = new MaxWeightBucket { Created = new DateTime(2026, 1, 2) };
        Assert.True(newer > older);
        // Two separately created buckets are not equal even though only Created was set.
        Assert.False(older.Equals(newer));

        var a = new ApportOrderTypeDefinition { SortOrder = 1, Name = "beta", OrderType = "X" };
        var b = new ApportOrderTypeDefinition { SortOrder = 1, Name = "ALPHA", OrderType = "Y" };
        var c = new ApportOrderTypeDefinition { SortOrder = 0, Name = "zeta", OrderType = "Z" };
        var d = new ApportOrderTypeDefinition { SortOrder = 1, Name = "Alpha", OrderType = "x" };
        var definitions = new List<ApportOrderTypeDefinition> { a, b, c, d };
        definitions.Sort();
        // SortOrder decides first, so c leads. The three with SortOrder 1 come out as d, b, a, so
        // both alpha spellings precede beta and Alpha precedes ALPHA.
        Assert.Equal(new[] { c, d, b, a }, definitions);
        var twin = new ApportOrderTypeDefinition { Id = a.Id };
        Assert.True(a.Equals(twin));
        Assert.Equal("beta (X)", a.ToString());
        // Without a Name, ToString gives only the OrderType, not the "Name (OrderType)" form.
        Assert.Equal("Z", new ApportOrderTypeDefinition { OrderType = "Z" }.ToString());
    }

    [Fact]
    public void RulesEngineModelsEqualByIdAndKeepOrder()
    {
        var first = new LasernetBucket { Name = "first" };
        // The pause keeps the two instances created apart in time, because first is expected to
        // sort before second.
        Thread.Sleep(5);
        var second = new LasernetBucket { Name = "second" };
        // The copy constructor keeps the Id, so the copy equals the source and compares as 0.
        var copy = new LasernetBucket(first);
        Assert.True(copy.Equals(first));
        Assert.Equal(0, copy.CompareTo(first));
        Assert.True(first.CompareTo(second) < 0);
        Assert.False(first.Equals(second));

        var scb = new SCB { Name = "s" };
        Assert.True(new SCB(scb).Equals(scb));
        // An SCB compares as 0 to a fresh one and as 1 to null.
        Assert.Equal(0, scb.CompareTo(new SCB()));
        Assert.Equal(1, scb.CompareTo(null));
        var spb = new SPB();
        // Two fresh SPBs are not equal yet compare as 0, so equality and ordering do not agree for
        // this type.
        Assert.False(spb.Equals(new SPB()));
        Assert.Equal(0, spb.CompareTo(new SPB()));
        var rmb = new LanriNia.Models.RulesEngine.ValdaNor.RMB();
        Assert.False(rmb.Equals(null));
        Assert.Equal(0, rmb.CompareTo(new LanriNia.Models.RulesEngine.ValdaNor.RMB()));
    }
}
