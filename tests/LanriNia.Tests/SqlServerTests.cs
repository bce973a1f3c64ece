/*
 * Tests run the library's SQL Server helpers and connection services against a live database and
 * check the values that come back. The DataTable-based helpers in SqlHelper share one connection
 * from ConnectionManager, and each test rebuilds its own table under [Test].[dbo] first. Services
 * builds a container from AddSQLServices so the tests can resolve the connection classes. Those
 * classes are then driven through SqlParameter lists, dictionaries and the IBaseSQLConn interface.
 * LogCollector captures logged text so a failed statement can be matched against its log lines.
 */
using System.Data;
using System.Data.SqlClient;
using LanriNia.Helpers;
using LanriNia.Services.SQLServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LanriNia.Tests;

/// <summary>Against the SQL Server stand-in that scripts/test.sh starts.</summary>
public class SqlServerTests
{
    /// <summary>
    /// Builds the container with an empty configuration, so settings come from elsewhere. Logging
    /// is registered only when a collector is passed, and then every logger writes into that
    /// collector.
    /// </summary>
    public static ServiceProvider Services(LogCollector? logs = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        if (logs != null) services.AddLogging(builder => builder.AddProvider(logs));
        return services.AddSQLServices().BuildServiceProvider();
    }

    [Fact]
    public void SqlHelperBulkInsertsAndReadsBack()
    {
        using var conn = ConnectionManager.GetDatahubConnection();
        SqlHelper.ExecuteNonQueryMsSql("DROP TABLE IF EXISTS [Test].[dbo].[BulkRows]", conn);
        SqlHelper.ExecuteNonQueryMsSql(@"CREATE TABLE [Test].[dbo].[BulkRows] ([Id] INT NOT NULL, [Name] NVARCHAR(50) NULL,
            [Big] BIGINT NULL, [Active] BIT NOT NULL, [Price] DECIMAL(18,2) NULL, [Ratio] FLOAT NULL, [At] DATETIME NULL, [Weight] DECIMAL(9,3) NULL)", conn);

        var at = new DateTime(2026, 3, 3, 14, 5, 9, 120);
        var rows = new DataTable();
        // Name comes before Id here, the reverse of the table's column order. The later assertion
        // that Id is 1 and Name is "første" therefore shows that the bulk insert matches columns
        // by name rather than by position.
        rows.Columns.Add("Name", typeof(string));
        rows.Columns.Add("Id", typeof(int));
        rows.Columns.Add("Big", typeof(long));
        rows.Columns.Add("Active", typeof(bool));
        rows.Columns.Add("Price", typeof(decimal));
        rows.Columns.Add("Ratio", typeof(double));
        rows.Columns.Add("At", typeof(DateTime));
        rows.Columns.Add("Weight", typeof(decimal));
        // 5_000_000_000 is larger than int can hold, so it checks the BIGINT path. "første" checks
        // that non-ASCII text survives in NVARCHAR. 250.125 checks that DECIMAL(9,3) keeps all
        // three places.
        rows.Rows.Add("første", 1, 5_000_000_000L, true, 12.5m, 0.25, at, 250.125m);
        // Every nullable column gets DBNull, and only the NOT NULL columns Id and Active get
        // values.
        rows.Rows.Add(DBNull.Value, 2, DBNull.Value, false, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value);
        // The connection is opened here because the bulk insert is handed a connection that is
        // already open.
        conn.Open();
        Assert.True(SqlHelper.BulkInsertMsSql(rows, "[Test].[dbo].[BulkRows]", conn));

        // Changes row 1's Ratio from 0.25 to 0.5, so the read-back below must expect 0.5. Exactly
        // one row matches, hence the count of 1.
        Assert.Equal(1, SqlHelper.ExecuteNonQueryMsSql("UPDATE [Test].[dbo].[BulkRows] SET [Ratio] = @ratio WHERE [Id] = @id", conn,
            new List<SqlParameter> { new("@ratio", 0.5), new("@id", 1) }));
        // Only row 1 passes the filter: it is active, its At is later than one day before at, and
        // 12.5 is above 10. Row 2 fails on Active = false and also has NULL At and Price.
        var parameters = new List<SqlParameter> { new("@active", true), new("@from", at.AddDays(-1)), new("@min", 10m) };
        var table = SqlHelper.GetDataTableMsSql("SELECT * FROM [Test].[dbo].[BulkRows] WHERE [Active] = @active AND [At] > @from AND [Price] > @min", conn, parameters);
        var row = Assert.Single(table.Rows.Cast<DataRow>());
        Assert.Equal((1, "første", 5_000_000_000L, true, 12.50m, 0.5, at, 250.125m),
            (row.Field<int>("Id"), row.Field<string>("Name"), row.Field<long>("Big"), row.Field<bool>("Active"), row.Field<decimal>("Price"), row.Field<double>("Ratio"), row.Field<DateTime>("At"), row.Field<decimal>("Weight")));

        // The connection is opened again, so the test expects the helper calls above to have left
        // it closed, since SqlConnection.Open on an open connection throws.
        conn.Open();
        Assert.Equal(1, SqlHelper.ExecuteScalarMsSql("SELECT COUNT(*) FROM [Test].[dbo].[BulkRows] WHERE [Name] IS NULL AND [Id] = @id", conn, new List<SqlParameter> { new("@id", 2) }));
        // A NULL column comes back from the scalar helper as DBNull.Value, not as null.
        Assert.Equal(DBNull.Value, SqlHelper.ExecuteScalarMsSql("SELECT [Price] FROM [Test].[dbo].[BulkRows] WHERE [Id] = 2", conn));
        Assert.Throws<SqlException>(() => SqlHelper.ExecuteScalarMsSql("SELECT * FROM [Test].[dbo].[NoSuchTable]", conn));
    }

    [Fact]
    public void ConnectionManagerOpensEachSqlServerConnectionAndRefusesAnEmptySecret()
    {
        // Each factory must hand back a connection that is already open, which the loop asserts
        // one factory at a time.
        foreach (var open in new Func<SqlConnection>[] { ConnectionManager.GetDatahubConnection, ConnectionManager.GetC5Connection, ConnectionManager.GetApportConnection,
                     ConnectionManager.GetAutostoreConnection, ConnectionManager.GetAutostoreEmanagerConnection, ConnectionManager.GetAGRSQLConnection })
        {
            using var connection = open();
            Assert.Equal(ConnectionState.Open, connection.State);
        }

        // A secret made only of whitespace counts as empty. The call goes through a fresh copy of
        // the library because the secret is read once into static state and the loaded copy would
        // not see the new value.
        TestSetup.WithEnvironment("Datahub-Master-ConnectionString", " ", () =>
            Assert.Equal("Datahub connection string is empty",
                Assert.Throws<InvalidOperationException>(() => TestSetup.CallInFreshLibrary("LanriNia.Helpers.ConnectionManager", "GetDatahubConnection")).Message));
    }

    [Fact]
    public async Task DatahubConnReadsWithAndWithoutKeyInfoAndLogsABadStatement()
    {
        var logs = new LogCollector();
        using var provider = Services(logs);
        var datahub = provider.CreateScope().ServiceProvider.GetRequiredService<DatahubConn>();
        datahub.ExecuteNonQuery("DROP TABLE IF EXISTS [Test].[dbo].[Conn]");
        datahub.ExecuteNonQuery("CREATE TABLE [Test].[dbo].[Conn] ([Id] INT NOT NULL, [Name] NVARCHAR(20) NOT NULL)");
        // A single INSERT with two value tuples returns the affected count 2.
        Assert.Equal(2, await datahub.ExecuteNonQueryAsync("INSERT INTO [Test].[dbo].[Conn] VALUES (1, 'a'), (2, 'b')"));

        var byId = new List<SqlParameter> { new("@id", 2) };
        Assert.Equal("b", datahub.GetDataTable("SELECT [Name] FROM [Test].[dbo].[Conn] WHERE [Id] = @id", byId).Rows[0]["Name"]);
        Assert.Equal(2, (await datahub.GetDataTableAsync("SELECT * FROM [Test].[dbo].[Conn]")).Rows.Count);
        // With containInfo false the rows still arrive, and ORDER BY DESC puts Id 2 first.
        var plain = await datahub.GetDataTableAsync("SELECT * FROM [Test].[dbo].[Conn] ORDER BY [Id] DESC", containInfo: false);
        Assert.Equal(2, plain.Rows[0].Field<int>("Id"));
        Assert.Equal(2, (await datahub.GetDataTableAsync("SELECT * FROM [Test].[dbo].[Conn]", containInfo: true, cancellationToken: CancellationToken.None)).Rows.Count);
        Assert.Equal(2, await datahub.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM [Test].[dbo].[Conn]"));
        Assert.Equal("a", datahub.ExecuteScalar("SELECT [Name] FROM [Test].[dbo].[Conn] WHERE [Id] = 1"));

        // A failed statement is logged and reaches the caller, rather than coming back as an empty result.
        await Assert.ThrowsAsync<SqlException>(() => datahub.GetDataTableAsync("SELECT * FROM [Test].[dbo].[Missing]", new List<SqlParameter> { new("@x", 1) }));
        // The log line starts with the failing query text, and the next assertion expects each
        // parameter as "name = value".
        Assert.Contains(logs.Messages, m => m.StartsWith("SqlException executing query: SELECT * FROM [Test].[dbo].[Missing]"));
        Assert.Contains(logs.Messages, m => m.StartsWith("SQL Parameter: @x = 1"));
        await Assert.ThrowsAsync<SqlException>(() => datahub.GetDataTableAsync("SELECT * FROM [Test].[dbo].[Missing]", containInfo: false));
        Assert.Throws<SqlException>(() => datahub.GetDataTable("SELECT * FROM [Test].[dbo].[Missing]"));
        Assert.Throws<SqlException>(() => datahub.ExecuteNonQuery("UPDATE [Test].[dbo].[Missing] SET [Id] = 1"));
        // Every other connection type must also throw on a missing table, through both the
        // synchronous and asynchronous reads.
        foreach (IBaseSQLConn other in new IBaseSQLConn[] { provider.GetRequiredService<C5Conn>(), provider.GetRequiredService<ApportConn>(),
                     provider.GetRequiredService<ASConn>(), provider.GetRequiredService<ASEmanConn>(), provider.GetRequiredService<AGRSQLConn>() })
        {
            Assert.Throws<SqlException>(() => other.GetDataTable("SELECT * FROM [Test].[dbo].[Missing]"));
            await Assert.ThrowsAsync<SqlException>(() => other.GetDataTableAsync("SELECT * FROM [Test].[dbo].[Missing]"));
        }
    }

    [Fact]
    public async Task SqlConnThroughIBaseSQLConnTakesKeyValueParameters()
    {
        using var provider = Services();
        IBaseSQLConn apport = provider.GetRequiredService<ApportConn>();
        apport.ExecuteNonQuery("DROP TABLE IF EXISTS [Test].[dbo].[Pairs]");
        apport.ExecuteNonQuery("CREATE TABLE [Test].[dbo].[Pairs] ([Id] INT NOT NULL, [Note] NVARCHAR(20) NULL)");
        // A dictionary value of null must be stored as SQL NULL, which the IS NULL lookup below
        // relies on.
        Assert.Equal(1, await apport.ExecuteNonQueryAsync("INSERT INTO [Test].[dbo].[Pairs] VALUES (@id, @note)",
            new Dictionary<string, object?> { ["@id"] = 7, ["@note"] = null }));

        var table = await apport.GetDataTableAsync("SELECT * FROM [Test].[dbo].[Pairs] WHERE [Id] = @id AND [Note] IS NULL",
            new Dictionary<string, object?> { ["@id"] = 7 });
        Assert.Single(table.Rows);
        // An empty parameter list is accepted, and the single stored Id 7 comes back.
        Assert.Equal(7, await apport.ExecuteScalarAsync("SELECT [Id] FROM [Test].[dbo].[Pairs]", new List<SqlParameter>()));
    }
}

/// <summary>Keeps the formatted messages that the library logs.</summary>
public sealed class LogCollector : ILoggerProvider, ILogger
{
    /// <summary>
    /// One list is shared by every logger this provider hands out, so it is locked on each write.
    /// </summary>
    public List<string> Messages { get; } = new();
    /// <summary>
    /// Returns itself for every category, so messages from all categories land in the same list.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => this;
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // Stores the formatter's text, which is what the tests match with StartsWith.
        lock (Messages) Messages.Add(formatter(state, exception));
    }
    public void Dispose() { }
}
