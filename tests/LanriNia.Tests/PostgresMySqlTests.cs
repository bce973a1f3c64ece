/*
 * Runs the SQL helpers and the injected connection services against live PostgreSQL and
 * MySQL-compatible servers, plus the shared Marten document store. The Npgsql helper tests track
 * connection state. After a scalar query the helper leaves the connection open. After a non-query,
 * a table read or a failure it is closed. The test therefore reopens the connection before each
 * call that expects it open. The service tests check that failures reach the caller as the
 * driver's own exception types and are also logged.
 */
using System.Data;
using LanriNia.Helpers;
using LanriNia.Services.SQLServices;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;
using Npgsql;

namespace LanriNia.Tests;

/// <summary>Against Debian's PostgreSQL and MariaDB that scripts/test.sh starts.</summary>
public class PostgresMySqlTests
{
    public class Parcel
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
    }

    [Fact]
    public void SqlHelperRunsOnPostgres()
    {
        var conn = ConnectionManager.GetWebapiConnection();
        // Called on a connection that is not open; the helper opens it itself and leaves it closed
        // afterwards.
        SqlHelper.ExecuteNonQueryNpgSql("DROP TABLE IF EXISTS helper_rows; CREATE TABLE helper_rows (id int, name text)", conn);
        Assert.Equal(ConnectionState.Closed, conn.State);

        conn.Open();
        // Npgsql parameter names here go without the @ prefix, unlike the MySQL ones below.
        Assert.Equal(2, SqlHelper.ExecuteNonQueryNpgSql("INSERT INTO helper_rows VALUES (@a, 'a'), (@b, NULL)", conn,
            new List<NpgsqlParameter> { new("a", 1), new("b", 2) }));
        conn.Open();
        // PostgreSQL's count(*) is bigint, so the boxed result is a long, hence 1L.
        Assert.Equal(1L, SqlHelper.ExecuteScalarNpgSql("SELECT count(*) FROM helper_rows WHERE name = @name", conn, new List<NpgsqlParameter> { new("name", "a") }));
        Assert.Equal(ConnectionState.Open, conn.State);
        var table = SqlHelper.GetDataTableNpgSql("SELECT * FROM helper_rows WHERE id > @id", conn, new List<NpgsqlParameter> { new("id", 1) });
        // Only id 2 passes id > 1, and its NULL name comes back as DBNull.Value.
        Assert.Equal(DBNull.Value, Assert.Single(table.Rows.Cast<DataRow>())["name"]);
        Assert.Equal(ConnectionState.Closed, conn.State);

        conn.Open();
        Assert.ThrowsAny<NpgsqlException>(() => SqlHelper.ExecuteNonQueryNpgSql("INSERT INTO no_such_table VALUES (1)", conn));
        Assert.Equal(ConnectionState.Closed, conn.State);
    }

    [Fact]
    public void SqlHelperRunsOnMySql()
    {
        // The test disposes this connection itself; the MySQL helpers leave it open after every
        // call.
        using var conn = ConnectionManager.GetMySQLConnection();
        SqlHelper.ExecuteNonQueryMySql("DROP TABLE IF EXISTS helper_rows", conn);
        SqlHelper.ExecuteNonQueryMySql("CREATE TABLE helper_rows (id int, name varchar(20))", conn);
        Assert.Equal(2, SqlHelper.ExecuteNonQueryMySql("INSERT INTO helper_rows VALUES (@a, 'a'), (@b, NULL)", conn,
            new List<MySqlParameter> { new("@a", 1), new("@b", 2) }));
        Assert.Equal(1L, SqlHelper.ExecuteScalarMySql("SELECT count(*) FROM helper_rows WHERE name = @name", conn, new List<MySqlParameter> { new("@name", "a") }));
        // When no row matches, the scalar is null rather than DBNull.
        Assert.Null(SqlHelper.ExecuteScalarMySql("SELECT id FROM helper_rows WHERE id > 5", conn));
        var table = SqlHelper.GetDataTableMySql("SELECT * FROM helper_rows WHERE id > @id", conn, new List<MySqlParameter> { new("@id", 1) });
        Assert.Equal(DBNull.Value, Assert.Single(table.Rows.Cast<DataRow>())["name"]);
        Assert.Equal(ConnectionState.Open, conn.State);
    }

    [Fact]
    public async Task MartenStoreIsSharedAndKeepsDocuments()
    {
        var store = ConnectionManager.GetMartenDocumentStore();
        // The store is built once and reused; a second call returns the very same instance.
        Assert.Same(store, ConnectionManager.GetMartenDocumentStore());

        var parcel = new Parcel { Id = Guid.NewGuid(), Name = "box" };
        // The writing session is disposed before the query session opens, so the load proves the
        // document was committed.
        await using (var session = store.LightweightSession())
        {
            session.Store(parcel);
            await session.SaveChangesAsync();
        }
        await using var query = store.QuerySession();
        Assert.Equal("box", (await query.LoadAsync<Parcel>(parcel.Id))!.Name);
    }

    [Fact]
    public async Task WebApiConnAndMySQLConnRunAndRaiseFailures()
    {
        var logs = new LogCollector();
        // Services come from the container set up in SqlServerTests, with log messages collected
        // so the failures logged below can be checked.
        using var provider = SqlServerTests.Services(logs);
        var postgres = provider.GetRequiredService<WebApiConn>();
        postgres.ExecuteNonQuery("DROP TABLE IF EXISTS conn_rows");
        postgres.ExecuteNonQuery("CREATE TABLE conn_rows (id int)");
        Assert.Equal(2, await postgres.ExecuteNonQueryAsync("INSERT INTO conn_rows VALUES (@a), (2)", new List<NpgsqlParameter> { new("a", 1) }));
        Assert.Equal(2L, postgres.ExecuteScalar("SELECT count(*) FROM conn_rows"));
        // The typed async form converts PostgreSQL's bigint count to int, while the untyped
        // ExecuteScalar returns a long.
        Assert.Equal(2, await postgres.ExecuteScalarAsync<int>("SELECT count(*) FROM conn_rows"));
        Assert.Equal(2, postgres.GetDataTable("SELECT * FROM conn_rows").Rows.Count);
        Assert.Single((await postgres.GetDataTableAsync("SELECT * FROM conn_rows WHERE id = @a", new List<NpgsqlParameter> { new("a", 1) })).Rows);
        Assert.ThrowsAny<PostgresException>(() => postgres.ExecuteNonQuery("INSERT INTO missing_rows VALUES (1)"));
        Assert.ThrowsAny<PostgresException>(() => postgres.GetDataTable("SELECT * FROM missing_rows"));
        await Assert.ThrowsAnyAsync<PostgresException>(() => postgres.GetDataTableAsync("SELECT * FROM missing_rows"));

        var mysql = provider.GetRequiredService<MySQLConn>();
        mysql.ExecuteNonQuery("DROP TABLE IF EXISTS conn_rows");
        mysql.ExecuteNonQuery("CREATE TABLE conn_rows (id int)");
        Assert.Equal(2, await mysql.ExecuteNonQueryAsync("INSERT INTO conn_rows VALUES (@a), (2)", new List<MySqlParameter> { new("@a", 1) }, CancellationToken.None));
        Assert.Equal(2L, mysql.ExecuteScalar("SELECT count(*) FROM conn_rows"));
        Assert.Equal(2L, await mysql.ExecuteScalarAsync<long>("SELECT count(*) FROM conn_rows"));
        Assert.Equal(2, mysql.GetDataTable("SELECT * FROM conn_rows").Rows.Count);
        Assert.Single((await mysql.GetDataTableAsync("SELECT * FROM conn_rows WHERE id = @a", new List<MySqlParameter> { new("@a", 1) }, CancellationToken.None)).Rows);
        await Assert.ThrowsAsync<MySqlException>(() => mysql.ExecuteScalarAsync<int>("SELECT id FROM missing_rows"));
        await Assert.ThrowsAsync<MySqlException>(() => mysql.GetDataTableAsync("SELECT * FROM missing_rows"));
        Assert.Throws<MySqlException>(() => mysql.GetDataTable("SELECT * FROM missing_rows"));
        // An already-cancelled token makes the call throw OperationCanceledException or a subclass
        // of it, which ThrowsAny accepts.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => mysql.GetDataTableAsync("SELECT * FROM conn_rows", null, new CancellationToken(true)));

        // At least one failure is logged with the server's message naming the table, and one with
        // a fixed prefix followed by the SQL text.
        Assert.Contains(logs.Messages, m => m.Contains("missing_rows") && m.Contains("does not exist"));
        Assert.Contains(logs.Messages, m => m == "Error executing query: SELECT * FROM missing_rows");
    }
}
