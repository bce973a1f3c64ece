/*
 * Runs SQL against MySQL through the base class's ExecuteCommand and ExecuteCommandAsync,
 * supplying only the connection and the work done with each command: an affected-row count, a
 * scalar, or a DataTable. The connection string is looked up by secret name each time a connection
 * is built. Reader failures are logged with the SQL text and rethrown.
 */
using MySql.Data.MySqlClient;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Data.Common;
using System;
using System.Runtime.CompilerServices;
using VaultConnector;

namespace LanriNia.Services.SQLServices;

public class MySQLConn(ILogger<MySQLConn> logger) : BaseSQLConn<MySqlConnection, MySqlParameter, MySqlCommand>(logger)
{
    protected override MySqlConnection GetConnection()
    {
        // A null secret becomes an empty string, so the connection constructor still receives a
        // string.
        string cnstr = SecretsConnector.GetSecretValue("VXMYSQL01-MYSQL-DBWriter") ?? "";

        return new MySqlConnection(cnstr);
    }
    public override int ExecuteNonQuery(string sql, List<MySqlParameter>? parameters = null)
    {
        return ExecuteCommand(sql, parameters, cmd =>
        {
            return cmd.ExecuteNonQuery();
        });
    }
    public override object ExecuteScalar(string sql, List<MySqlParameter>? parameters = null)
    {
        return ExecuteCommand(sql, parameters, cmd =>
        {
            return cmd.ExecuteScalar();
        });
    }
    public override DataTable GetDataTable(string sql, List<MySqlParameter>? parameters = null)
    {
        return ExecuteCommand(sql, parameters, cmd =>
        {
            DataTable dt = new DataTable();

            try
            {
                // KeyInfo asks for column and primary key information along with the rows.
                using var reader = cmd.ExecuteReader(CommandBehavior.KeyInfo);

                // If the connection is no longer open after execution, an empty table is returned
                // without loading.
                if (cmd.Connection?.State != ConnectionState.Open)
                    return dt;

                dt.Load(reader);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error executing query: {sql}", sql);
                // A bare throw keeps the original stack trace after logging.
                throw;
            }

            return dt;
        });
    }
    public override Task<DataTable> GetDataTableAsync(string sql, List<MySqlParameter>? parameters = null, CancellationToken? cancellationToken = null)
    {
        return ExecuteCommandAsync(sql, parameters, async cmd =>
        {
            DataTable dt = new DataTable();
            try
            {
                // CommandBehavior.KeyInfo is helpful if you need PK metadata.
                if (cancellationToken is null)
                {
                    // Without a token the reader call has no cancellation; the nullable token is
                    // still passed to ExecuteCommandAsync as given, null included.
                    await using var reader = await cmd.ExecuteReaderAsync(CommandBehavior.KeyInfo);

                    if (cmd.Connection?.State != ConnectionState.Open)
                        return dt;

                    // The reader is disposed when its scope ends, after Load has consumed it.
                    dt.Load(reader);
                }
                else
                {
                    await using var reader = await cmd.ExecuteReaderAsync(CommandBehavior.KeyInfo, cancellationToken.Value);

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

    public override Task<int> ExecuteNonQueryAsync(string sql, List<MySqlParameter>? parameters = null, CancellationToken? cancellationToken = null)
    {
        // With a token, both the command and ExecuteCommandAsync receive its value; without one,
        // neither gets a token.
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
