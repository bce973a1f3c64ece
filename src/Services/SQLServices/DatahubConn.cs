/*
 * Runs SQL Server commands for Datahub, building each SqlConnection from the connection string in
 * DatahubConnectionOptions, resolved through IOptionsSnapshot. Like C5Conn, it sends each call
 * through the base ExecuteCommand or ExecuteCommandAsync. Its async table readers add detailed
 * logging: each SqlError, each parameter's name, value and type, and the SQL text. They then throw
 * on to the base, which logs the failure again. A private, SqlException-typed
 * IsCancellationException separates cancellations from real errors. GetDataTableStrictAsync skips
 * the base helpers and holds its connection, command and reader through using declarations.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VaultConnector;

namespace LanriNia.Services.SQLServices
{
    public class DatahubConn : BaseSQLConn<
        SqlConnection,
        SqlParameter,
        SqlCommand>
    {
        /// <summary>
        /// IOptionsSnapshot builds the options once per DI scope, so a changed connection string is
        /// picked up by new scopes.
        /// </summary>
        private readonly IOptionsSnapshot<DatahubConnectionOptions> _options;

        public DatahubConn(
            ILogger<DatahubConn> logger,
            IOptionsSnapshot<DatahubConnectionOptions> options
            ) :
            base(logger)
        {
            _options = options;
        }

        protected override SqlConnection GetConnection()
        {
            // Reading Value runs the configure step and the non-empty validation on first access
            // in the scope, so an empty connection string surfaces here as an
            // OptionsValidationException.
            return new SqlConnection(_options.Value.ConnectionString);
        }

        public override int ExecuteNonQuery(string sql, List<SqlParameter>? parameters = null)
        {
            return ExecuteCommand(sql, parameters, (cmd) =>
            {
                return cmd.ExecuteNonQuery();
            });
        }

        public override object? ExecuteScalar(string sql, List<SqlParameter>? parameters = null)
        {
            return ExecuteCommand(sql, parameters, (cmd) =>
            {
                return cmd.ExecuteScalar();
            });
        }

        public override DataTable GetDataTable(string sql, List<SqlParameter>? parameters = null)
        {
            return ExecuteCommand(sql, parameters, (cmd) =>
            {
                var dt = new DataTable();
                try
                {
                    // Same path as C5Conn: read with key info, and return an empty table if the
                    // connection is no longer open.
                    using (IDataReader reader = cmd.ExecuteReader(CommandBehavior.KeyInfo))
                    {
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
                    if (cancellationToken != null)
                    {
                        using (DbDataReader reader = await cmd.ExecuteReaderAsync(CommandBehavior.KeyInfo, cancellationToken.Value))
                        {
                            // Unlike C5Conn, a connection that is not open after the reader is
                            // created is opened again rather than an empty table being returned,
                            // and the reader is then loaded.
                            if (cmd.Connection?.State != ConnectionState.Open)
                            {
                                await cmd.Connection?.OpenAsync(cancellationToken.Value);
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
                                await cmd.Connection?.OpenAsync();
                            }
                            dt.Load(reader);
                        }
                    }
                }
                catch (SqlException ex) when (IsCancellationException(ex, cancellationToken))
                {
                    // Because ex is typed SqlException, this call resolves to the private static
                    // overload below, not the base's message check.
                    Logger?.LogDebug("SQL query was cancelled");
                    throw;
                }
                catch (SqlException sqlEx)
                {
                    // Log detailed SQL exception information
                    foreach (SqlError error in sqlEx.Errors)
                    {
                        // Logs one entry per SqlError, since a single SqlException can carry
                        // several errors from one batch.
                        Logger?.LogError("SqlException error: Number={Number}, State={State}, Class={Class}, Server={Server}, Message={Message}, Procedure={Procedure}, LineNumber={LineNumber}", 
                            error.Number, error.State, error.Class, error.Server, error.Message, error.Procedure, error.LineNumber);
                    }
                    
                    // Log SQL parameters if any
                    if (parameters != null)
                    {
                        foreach (var param in parameters)
                        {
                            // Parameter values are written to the log exactly as they were set on
                            // the command.
                            Logger?.LogError("SQL Parameter: {Name} = {Value} (Type: {Type})", param.ParameterName, param.Value, param.SqlDbType);
                        }
                    }
                    
                    Logger?.LogError(sqlEx, "SqlException executing query: {sql}", sql);
                    throw;
                }
                catch (OperationCanceledException)
                {
                    // Comes after the SqlException handlers, so only non-SQL cancellations reach
                    // it; the base ExecuteCommandAsync logs them at debug level again.
                    Logger?.LogDebug("SQL query was cancelled");
                    throw;
                }
                catch (Exception ex)
                {
                    // Log SQL parameters if any for other exceptions too
                    if (parameters != null)
                    {
                        foreach (var param in parameters)
                        {
                            Logger?.LogError("SQL Parameter: {Name} = {Value} (Type: {Type})", param.ParameterName, param.Value, param.SqlDbType);
                        }
                    }
                    
                    // Covers everything else, such as a failure inside DataTable.Load, with the
                    // parameters logged first and the SQL text last.
                    Logger?.LogError(ex, "Error executing query: {sql}", sql);
                    throw;
                }

                // Every failure path above is logged and thrown on, so only a read that ran
                // gets here.
                return dt;
            }, cancellationToken);
            #pragma warning restore CS8619 // Nullability of reference types in value doesn't match target type.
        }
        
        /// <summary>
        /// Alternative method using strict resource management.
        /// Use this if the standard method persists to fail with SqlExceptions.
        /// </summary>
        public async Task<DataTable> GetDataTableStrictAsync(string sql, List<SqlParameter>? parameters = null, CancellationToken cancellationToken = default)
        {
            // Create a new connection for this specific query
            using var connection = GetConnection();
            
            // Open the connection with explicit cancellation handling
            await connection.OpenAsync(cancellationToken);
            
            // Create command and add parameters
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            
            // Add parameters if they exist
            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    command.Parameters.Add(param);
                }
            }
            
            // Any exception from these steps goes straight to the caller without logging. The
            // using declarations dispose the reader, the command and then the connection when the
            // method exits.
            using var reader = await command.ExecuteReaderAsync(
                CommandBehavior.KeyInfo, // Get schema info for key columns
                cancellationToken);
                
            var dataTable = new DataTable();
            
            dataTable.Load(reader);
            
            return dataTable;
        }
        
        /// <summary>
        /// Returns true only when the token has requested cancellation and some error has Number 0
        /// together with either Class 11 and "severe error" or the spelling "cancelled" in its
        /// message. Example: token cancelled and one error with Number 0, Class 11 and "A severe
        /// error occurred" gives true. The same error with Class 16 and no "cancelled" gives false.
        /// Any error gives false when the token is not cancelled.
        /// </summary>
        private static bool IsCancellationException(SqlException sqlEx, CancellationToken? cancellationToken)
        {
            // Check if this is a cancellation-related exception
            if (!(cancellationToken?.IsCancellationRequested ?? false))
            {
                return false;
            }
            
            // Look for common cancellation exception patterns
            foreach (SqlError error in sqlEx.Errors)
            {
                // Look for severe errors that indicate cancellation
                if (error.Number == 0 && error.Class == 11 && 
                    error.Message.Contains("severe error", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                
                // Look for explicit cancellation messages
                if (error.Number == 0 && 
                    error.Message.Contains("cancelled", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Not an override. With containInfo true it behaves like GetDataTableAsync; with false,
        /// CommandBehavior.Default skips the extra key schema.
        /// </summary>
        public Task<DataTable> GetDataTableAsync(string sql, bool containInfo, List<SqlParameter>? parameters = null, CancellationToken? cancellationToken = null)
        {
            #pragma warning disable CS8619 // Nullability of reference types in value doesn't match target type.
            return ExecuteCommandAsync(sql, parameters, async (cmd) =>
            {
                var dt = new DataTable();
                try
                {
                    if (cancellationToken != null)
                    {
                        // The ternary picks KeyInfo or Default on each call; nothing else differs
                        // from the token-less branch below.
                        using (DbDataReader reader = await cmd.ExecuteReaderAsync((containInfo ? CommandBehavior.KeyInfo : CommandBehavior.Default), cancellationToken.Value))
                        {
                            if (cmd.Connection?.State != ConnectionState.Open)
                            {
                                await cmd.Connection?.OpenAsync(cancellationToken.Value);
                            }
                            dt.Load(reader);
                        }
                    }
                    else
                    {
                        using (DbDataReader reader = await cmd.ExecuteReaderAsync(containInfo ? CommandBehavior.KeyInfo : CommandBehavior.Default))
                        {
                            if (cmd.Connection?.State != ConnectionState.Open)
                            {
                                await cmd.Connection?.OpenAsync();
                            }
                            dt.Load(reader);
                        }
                    }
                }
                catch (SqlException ex) when (IsCancellationException(ex, cancellationToken))
                {
                    Logger?.LogDebug("SQL query was cancelled");
                    throw;
                }
                catch (SqlException sqlEx)
                {
                    // Log detailed SQL exception information
                    foreach (SqlError error in sqlEx.Errors)
                    {
                        Logger?.LogError("SqlException error: Number={Number}, State={State}, Class={Class}, Server={Server}, Message={Message}, Procedure={Procedure}, LineNumber={LineNumber}", 
                            error.Number, error.State, error.Class, error.Server, error.Message, error.Procedure, error.LineNumber);
                    }
                    
                    // Log SQL parameters if any
                    if (parameters != null)
                    {
                        foreach (var param in parameters)
                        {
                            Logger?.LogError("SQL Parameter: {Name} = {Value} (Type: {Type})", param.ParameterName, param.Value, param.SqlDbType);
                        }
                    }
                    
                    Logger?.LogError(sqlEx, "SqlException executing query: {sql}", sql);
                    throw;
                }
                catch (OperationCanceledException)
                {
                    Logger?.LogDebug("SQL query was cancelled");
                    throw;
                }
                catch (Exception ex)
                {
                    // Log SQL parameters if any for other exceptions too
                    if (parameters != null)
                    {
                        foreach (var param in parameters)
                        {
                            Logger?.LogError("SQL Parameter: {Name} = {Value} (Type: {Type})", param.ParameterName, param.Value, param.SqlDbType);
                        }
                    }
                    
                    Logger?.LogError(ex, "Error executing query: {sql}", sql);
                    throw;
                }

                return dt;
            }, cancellationToken);
            #pragma warning restore CS8619 // Nullability of reference types in value doesn't match target type.
        }

        public override Task<int> ExecuteNonQueryAsync(string sql, List<SqlParameter>? parameters = null, CancellationToken? cancellationToken = null)
        {
            // Same split as in C5Conn: the token, when present, goes to both the command and
            // ExecuteCommandAsync.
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
