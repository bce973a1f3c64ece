/*
 * Runs SQL against PostgreSQL via Npgsql, with the base class's ExecuteCommand and
 * ExecuteCommandAsync running each query while this class supplies the connection and the work
 * done with the command: an affected-row count, a scalar value, or a DataTable. Each new
 * connection reads its connection string from the secret store by name. Errors while reading rows
 * are logged with the SQL and rethrown unchanged.
 */
using Npgsql;
using System.Data;
using System.Threading;
using System.Data.Common;
using System;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using VaultConnector;

namespace LanriNia.Services.SQLServices;

public class WebApiConn(ILogger<WebApiConn> logger) : BaseSQLConn<NpgsqlConnection, NpgsqlParameter, NpgsqlCommand>(logger)
{
    protected override NpgsqlConnection GetConnection()
    {
        // A missing secret yields an empty connection string rather than null.
        string cnstr = SecretsConnector.GetSecretValue("WebAPI-DB-ConnectionString") ?? "";

        return new NpgsqlConnection(cnstr);
    }
    public override int ExecuteNonQuery(string sql, List<NpgsqlParameter>? parameters = null)
    {
        return ExecuteCommand(sql, parameters, cmd =>
        {
            return cmd.ExecuteNonQuery();
        });
    }
    public override object ExecuteScalar(string sql, List<NpgsqlParameter>? parameters = null)
    {
        return ExecuteCommand(sql, parameters, cmd =>
        {
            // ExecuteScalar's result is returned as is, including null or DBNull when there is no
            // value.
            return cmd.ExecuteScalar();
        });
    }
    public override DataTable GetDataTable(string sql, List<NpgsqlParameter>? parameters = null)
    {
        return ExecuteCommand(sql, parameters, cmd =>
        {
            DataTable dt = new DataTable();

            try
            {
                // The reader is requested with KeyInfo so key metadata comes with the rows, and it
                // is disposed when the lambda ends.
                using var reader = cmd.ExecuteReader(CommandBehavior.KeyInfo);

                // A connection found not open after execution yields an empty DataTable.
                if (cmd.Connection?.State != ConnectionState.Open)
                    return dt;

                dt.Load(reader);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error executing query: {sql}", sql);
                // Rethrowing with a bare throw preserves the stack trace.
                throw;
            }

            return dt;
        });
    }
    public override Task<DataTable> GetDataTableAsync(string sql, List<NpgsqlParameter>? parameters = null, CancellationToken? cancellationToken = null)
    {
        return ExecuteCommandAsync(sql, parameters, async cmd =>
        {
            DataTable dt = new DataTable();
            try
            {
                // CommandBehavior.KeyInfo is helpful if you need PK metadata.
                if (cancellationToken is null)
                {
                    // The null-token branch calls ExecuteReaderAsync without a token; in both
                    // branches the nullable token itself goes to ExecuteCommandAsync.
                    await using var reader = await cmd.ExecuteReaderAsync(CommandBehavior.KeyInfo);

                    if (cmd.Connection?.State != ConnectionState.Open)
                        return dt;

                    dt.Load(reader);
                }
                else
                {
                    await using var reader = await cmd.ExecuteReaderAsync(CommandBehavior.KeyInfo, cancellationToken.Value);

                    // Same open-connection check as the synchronous version, returning an empty
                    // table.
                    if (cmd.Connection?.State != ConnectionState.Open)
                        return dt;

                    dt.Load(reader);
                }

            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error executing query: {sql}", sql);
                throw;
            }
            return dt;
        }, cancellationToken);
    }

    public override Task<int> ExecuteNonQueryAsync(string sql, List<NpgsqlParameter>? parameters = null, CancellationToken? cancellationToken = null)
    {
        // Picks overloads so a supplied token reaches both the command and ExecuteCommandAsync,
        // while a null token reaches neither.
        if (cancellationToken != null)
        {
            return ExecuteCommandAsync(sql, parameters, async cmd =>
            {
                return await cmd.ExecuteNonQueryAsync(cancellationToken.Value);
            }, cancellationToken.Value);
        }
        else
        {
            return ExecuteCommandAsync(sql, parameters, async cmd =>
            {
                return await cmd.ExecuteNonQueryAsync();
            });
        }
    }
}
