/*
 * Connects BaseSQLConn to a further SQL Server database whose connection string GetConnection
 * reads from SecretsConnector. The sync methods and the two async ones each wrap a single
 * SqlCommand call in a lambda run by the base ExecuteCommand or ExecuteCommandAsync. The DataTable
 * readers request key metadata, and they log failures with the SQL text and rethrow. A caller's
 * CancellationToken is forwarded to the ADO.NET call only when one is given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using VaultConnector;

namespace LanriNia.Services.SQLServices
{
    public class ASEmanConn : BaseSQLConn<SqlConnection, SqlParameter, SqlCommand>
    {
        public ASEmanConn(ILogger<ASEmanConn> logger) : base(logger)
        {
        }

        protected override SqlConnection GetConnection()
        {
            // The null-coalescing turns a missing secret into an empty connection string instead
            // of passing null.
            return new SqlConnection(SecretsConnector.GetSecretValue("Autostore-EWCS-ConnectionString") ?? "");
        }

        public override int ExecuteNonQuery(string sql, List<SqlParameter>? parameters = null)
        {
            return ExecuteCommand<int>(sql, parameters, cmd => cmd.ExecuteNonQuery());
        }

        public override object? ExecuteScalar(string sql, List<SqlParameter>? parameters = null)
        {
            // This returns the first column of the first row, or null when the query produces no
            // rows.
            return ExecuteCommand<object>(sql, parameters, cmd => cmd.ExecuteScalar());
        }

        public override DataTable GetDataTable(string sql, List<SqlParameter>? parameters = null)
        {
            return ExecuteCommand(sql, parameters, cmd => {
                DataTable dataTable = new DataTable();
                try
                {
                    // KeyInfo supplies primary-key schema that DataTable.Load applies to the table
                    // it fills.
                    using var reader = cmd.ExecuteReader(CommandBehavior.KeyInfo);
                    // When the connection is not open here, an empty table goes back to the caller
                    // without a load.
                    if (cmd.Connection?.State != ConnectionState.Open)
                    {
                        return dataTable;
                    }
                    dataTable.Load(reader);
                }
                catch (Exception ex)
                {
                    // Errors are logged and passed on, so a failed read never looks like an empty
                    // table.
                    Logger.LogError(ex, "Error executing query: {sql}", sql);
                    throw;
                }
                return dataTable;
            });
        }


        public override Task<DataTable> GetDataTableAsync(string sql, List<SqlParameter>? parameters = null, CancellationToken? cancellationToken = null)
        {
            // The nullable token goes to the helper unchanged, while the reader gets it only in
            // the branch where it has a value.
            return ExecuteCommandAsync(sql, parameters, async cmd => {
                DataTable dataTable = new DataTable();
                try
                {
                    if (cancellationToken == null)
                    {
                        using var reader = await cmd.ExecuteReaderAsync(CommandBehavior.KeyInfo);
                        if (cmd.Connection?.State != ConnectionState.Open)
                        {
                            return dataTable;
                        }
                        dataTable.Load(reader);
                    }
                    else
                    {
                        using var reader = await cmd.ExecuteReaderAsync(CommandBehavior.KeyInfo, cancellationToken.Value);
                        if (cmd.Connection?.State != ConnectionState.Open)
                        {
                            return dataTable;
                        }
                        dataTable.Load(reader);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Error executing query: {sql}", sql);
                    throw;
                }
                return dataTable;
            }, cancellationToken);
        }

        public override Task<int> ExecuteNonQueryAsync(string sql, List<SqlParameter>? parameters = null, CancellationToken? cancellationToken = null)
        {
            // Without a token the statement runs uncancellable. With one, the helper and
            // ExecuteNonQueryAsync share it.
            if (cancellationToken == null)
            {
                return ExecuteCommandAsync(sql, parameters, async cmd => await cmd.ExecuteNonQueryAsync());
            }
            else
            {
                return ExecuteCommandAsync(sql, parameters, async cmd =>
                    await cmd.ExecuteNonQueryAsync(cancellationToken.Value), cancellationToken.Value);
            }
        }
    }
}
