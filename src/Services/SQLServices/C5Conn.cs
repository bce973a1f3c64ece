/*
 * Runs SQL Server commands on a connection string read through SecretsConnector under the name
 * "C5-ConnectionString", building a new SqlConnection for each call. Each method hands a lambda to
 * the base ExecuteCommand or ExecuteCommandAsync, which open, run and close around it. The lambdas
 * only choose the ADO.NET call and, for the table methods, load the rows into a DataTable.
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
    public class C5Conn : BaseSQLConn<
        SqlConnection,
        SqlParameter,
        SqlCommand>
    {
        public C5Conn(
            ILogger<C5Conn> logger
            ) :
            base(logger)
        {
        }

        protected override SqlConnection GetConnection()
        {
            // GetSecretValue is called for every connection. A null result becomes an empty
            // connection string, and SqlConnection then refuses to open.
            return new SqlConnection(SecretsConnector.GetSecretValue("C5-ConnectionString") ?? "");
        }

        public override int ExecuteNonQuery(string sql, List<SqlParameter>? parameters = null)
        {
            return ExecuteCommand(sql, parameters, (cmd) =>
            {
                // SQL Server reports the number of affected rows; a SELECT, or a batch under SET
                // NOCOUNT ON, gives -1.
                return cmd.ExecuteNonQuery();
            });
        }

        public override object? ExecuteScalar(string sql, List<SqlParameter>? parameters = null)
        {
            return ExecuteCommand(sql, parameters, (cmd) =>
            {
                // Returns the first column of the first row: null when there are no rows and
                // DBNull when that value is NULL.
                return cmd.ExecuteScalar();
            });
        }

        public override DataTable GetDataTable(string sql, List<SqlParameter>? parameters = null)
        {
            // A failure is logged both here and in ExecuteCommand, and then thrown to the caller.
            return ExecuteCommand(sql, parameters, (cmd) =>
            {
                var dt = new DataTable();
                try
                {
                    // KeyInfo asks the reader for key-column schema as well, which DataTable.Load
                    // uses when it builds columns.
                    using (IDataReader reader = cmd.ExecuteReader(CommandBehavior.KeyInfo))
                    {
                        // If the connection is no longer open once the reader exists, an empty
                        // table is returned without loading.
                        if (cmd.Connection?.State != ConnectionState.Open) 
                        { 
                            return dt;
                        }
                        dt.Load(reader);
                    }
                }
                catch (Exception ex)
                {
                    Logger?.LogError(ex, "Error executing query: {sql}", sql);
                    throw;
                }

                return dt;
            });
        }

        public override Task<DataTable> GetDataTableAsync(string sql, List<SqlParameter>? parameters = null, CancellationToken? cancellationToken = null)
        {
            #pragma warning disable CS8619 // Nullability of reference types in value doesn't match target type.
            return ExecuteCommandAsync(sql, parameters, async (cmd) =>
            {
                var dt = new DataTable();
                try
                {
                    // When a token is given it goes to ExecuteReaderAsync, and the same token is
                    // also passed to ExecuteCommandAsync at the end for opening and cancel
                    // detection.
                    if (cancellationToken != null)
                    {
                        using (DbDataReader reader = await cmd.ExecuteReaderAsync(CommandBehavior.KeyInfo, cancellationToken.Value))
                        {
                            if (cmd.Connection?.State != ConnectionState.Open) 
                            { 
                                return dt;
                            }
                            dt.Load(reader);
                        }
                    }
                    else
                    {
                        using (DbDataReader reader = await cmd.ExecuteReaderAsync(CommandBehavior.KeyInfo))
                        {
                            if (cmd.Connection?.State != ConnectionState.Open) 
                            { 
                                return dt;
                            }
                            dt.Load(reader);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger?.LogError(ex, "Error executing query: {sql}", sql);
                    throw;
                }

                return dt;
            }, cancellationToken);
            #pragma warning restore CS8619 // Nullability of reference types in value doesn't match target type.
        }

        public override Task<int> ExecuteNonQueryAsync(string sql, List<SqlParameter>? parameters = null, CancellationToken? cancellationToken = null)
        {
            // Without a token, neither the open nor the command gets one. With a token, the same
            // value goes to the open, the command and the cancel check.
            if (cancellationToken is null)
            {
                return ExecuteCommandAsync(sql, parameters, async (cmd) =>
                {
                    return await cmd.ExecuteNonQueryAsync();
                });
            }
            else
            {
                return ExecuteCommandAsync(sql, parameters, async (cmd) =>
                {
                    return await cmd.ExecuteNonQueryAsync(cancellationToken.Value);
                }, cancellationToken.Value);
            }
        }
    }
}
