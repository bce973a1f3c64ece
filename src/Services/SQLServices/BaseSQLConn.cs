/*
 * Runs each SQL call on a connection taken from GetConnection: the connection is opened, used for
 * a single command and closed in a finally block. Subclasses supply GetConnection and the typed
 * query methods, usually by passing a lambda to ExecuteCommand or ExecuteCommandAsync. Those
 * helpers attach the parameters, run the lambda on the command, and log failures through
 * ExceptionHandler before throwing them on. The explicit IBaseSQLConn members take loosely typed
 * parameters, turn them into a TParam list with ConvertObjectParameters and forward to the typed
 * overloads. The only shared state is Logger, which may be null, so every log call is
 * null-conditional.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace LanriNia.Services.SQLServices
{
    /// <summary>
    /// Base for connection helpers: each call gets a connection from GetConnection, opens it, runs
    /// one command and closes it again. Failures are logged and then thrown to the caller.
    /// </summary>
    public abstract class BaseSQLConn<TConn, TParam, TComm> : IBaseSQLConn where TConn : DbConnection where TParam :  DbParameter where TComm :  DbCommand
    {

        public ILogger? Logger { get; set; }
        public BaseSQLConn(ILogger? logger)
        {
            Logger = logger;
        }
        /// <summary>
        /// Runs one command on a freshly opened connection. Any exception from the command action
        /// is logged and thrown on.
        /// </summary>
        protected TR ExecuteCommand<TR>(string sql, List<TParam>? parameters, Func<DbCommand, TR> commandAction)
        {
            TR result = default;
            // Open runs outside the try, so a failure to open reaches the caller without being
            // logged.
            var conn = Open();
            try
            {
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sql;

                    if (parameters != null)
                    {
                        foreach (var param in parameters)
                        {
                            command.Parameters.Add(param);
                        }
                    }
                    // The command is cast to TComm before the lambda sees it, but CreateCommand's
                    // runtime type comes from the provider, so the cast holds when TConn creates
                    // TComm commands, as SqlConnection creates SqlCommand.
                    result = commandAction((TComm)command);
                }
            }
            catch (Exception e)
            {
                ExceptionHandler(e);
                throw;
            }
            finally
            {
                // Runs whether the lambda returned or threw, so the connection is closed before an
                // exception reaches the caller.
                Close(conn);
            }
            return result;
        }
        /// <summary>
        /// Async counterpart. Unlike the sync version, opening happens inside the try, so open
        /// failures are also logged; a cancellation is logged at debug level. Each is thrown on.
        /// </summary>
        protected async Task<TR> ExecuteCommandAsync<TR>(string sql, List<TParam>? parameters, Func<DbCommand, Task<TR>> commandAction, CancellationToken? cancellationToken = default)
        {
            TR result = default!;
            // Starts as null so the finally block can tell whether OpenAsync got as far as
            // returning a connection; if opening throws, there is nothing to close.
            TConn? conn = null;
            try
            {
                conn = await OpenAsync(cancellationToken);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    if (parameters != null)
                    {
                        foreach (var param in parameters)
                        {
                            cmd.Parameters.Add(param);
                        }
                    }
                    // Awaited inside the using block, so the command is disposed only after the
                    // lambda's task has finished.
                    result = await commandAction((TComm)cmd);
                }
            }
            catch (OperationCanceledException)
            {
                // TaskCanceledException derives from OperationCanceledException, so token-driven
                // cancels land here and are logged at debug level instead of going through
                // ExceptionHandler.
                Logger?.LogDebug("Database operation was cancelled");
                throw;
            }
            catch (Exception ex) when (IsCancellationException(ex, cancellationToken))
            {
                // Some providers report a cancel as an ordinary exception. The filter runs
                // IsCancellationException, and only when it returns true is the exception logged
                // as a cancellation; otherwise it falls through to the general handler.
                Logger?.LogDebug("Database operation was cancelled");
                throw;
            }
            catch (Exception ex)
            {
                ExceptionHandler(ex);
                throw;
            }
            finally
            {
                if (conn != null)
                {
                    await CloseAsync(conn);
                }
            }

            return result;
        }

        protected async Task<TConn> OpenAsync(CancellationToken? cancellationToken = null)
        {
            // Opens only when the connection is not already open. C5Conn and DatahubConn build a
            // new connection on each call, so with them this always opens.
            var conn = GetConnection();
            if (conn.State != ConnectionState.Open)
            {
                // With no token, the parameterless OpenAsync overload is used.
                if (cancellationToken.HasValue)
                {
                    await conn.OpenAsync(cancellationToken.Value);
                }
                else
                {
                    await conn.OpenAsync();
                }
            }
            return conn;
        }

        protected async Task CloseAsync(TConn conn)
        {
            // Closing is skipped when the connection is already closed, for example when the
            // command's lambda has closed it.
            if (conn.State != ConnectionState.Closed)
            {
                await conn.CloseAsync();
            }
        }

        protected virtual bool IsCancellationException(Exception exception, CancellationToken? cancellationToken)
        {
            // Returns false unless a token was given and cancellation was requested on it, so
            // message matching never turns an ordinary failure into a cancel. Example: token
            // cancelled and the message "Operation cancelled by user" gives true; the same message
            // with an uncancelled token gives false.
            if (!(cancellationToken?.IsCancellationRequested ?? false))
            {
                return false;
            }

            var message = exception.Message;
            return message.Contains("cancel", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("severe error", StringComparison.OrdinalIgnoreCase);
        }

        protected TConn Open()
        {
            var conn = GetConnection();
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }
            return conn;
        }
        protected void Close(TConn conn)
        {
            if (conn.State != ConnectionState.Closed)
            {
                conn.Close();
            }
        }
        protected void ExceptionHandler(Exception e)
        {
            // The exception is attached and its own message is used as the log template. This
            // method does not throw; its callers do that.
            Logger?.LogError(e, e.Message);
        }
        public virtual Task<object?> ExecuteScalarAsync(string sql, List<TParam>? parameters = null, CancellationToken? cancellationToken = null)
        {
            // A null token becomes CancellationToken.None for the scalar call, while the nullable
            // token itself goes to ExecuteCommandAsync for opening and cancel detection.
            return ExecuteCommandAsync(sql, parameters, async (cmd) => await cmd.ExecuteScalarAsync(cancellationToken ?? default)!,cancellationToken);
        }
        public virtual async Task<T?> ExecuteScalarAsync<T>(string sql, List<TParam>? parameters = null, CancellationToken? cancellationToken = null) where T : struct
        {
            var result = await ExecuteScalarAsync(sql, parameters, cancellationToken);
            // ExecuteScalar gives null when there are no rows and DBNull for a NULL value; both
            // map to null here rather than default(T).
            if (result == null || result is DBNull)
            {
                return null;
            }
            if (result is T typedResult)
            {
                return typedResult;
            }
            // Example: an int 7 with T = int matches the pattern above and is returned as it is,
            // while a long 7 with T = int goes through Convert.ChangeType and becomes int 7. A
            // value that cannot convert throws from ChangeType.
            return (T?)Convert.ChangeType(result, typeof(T));
        }
        private static List<TParam>? ConvertObjectParameters(object? parameters)
        {
            if (parameters == null)
            {
                return null;
            }
            // Allow passing List<TParam> directly
            if (parameters is List<TParam> typedList)
            {
                return typedList;
            }

            // A Dictionary<string, object?> matches here. Example: the pair ("@id", null) becomes
            // a parameter named @id with the value DBNull.Value.
            if (parameters is IEnumerable<KeyValuePair<string, object?>> keyValuePairs)
            {
                var paramList = new List<TParam>();

                foreach (var kvp in keyValuePairs)
                 {
                     // Needs a public parameterless constructor on TParam; SqlParameter has one.
                     var param = Activator.CreateInstance(typeof(TParam)) as TParam;
                     if (param == null)
                     {
                        throw new InvalidOperationException($"Could not create parameter instance of type {typeof(TParam).Name}.");
                     }

                    param.ParameterName = kvp.Key;
                    param.Value = kvp.Value ?? DBNull.Value;
                    paramList.Add(param);
                 }

                return paramList;
            }
            // Any other shape, such as an anonymous object, yields null, so the command runs with
            // no parameters.
            return null;
        }

        DataTable IBaseSQLConn.GetDataTable(string sql, object? parameters)
        {
            return GetDataTable(sql, ConvertObjectParameters(parameters));
        }

        int IBaseSQLConn.ExecuteNonQuery(string sql, object? parameters)
        {
            return ExecuteNonQuery(sql, ConvertObjectParameters(parameters));
        }

        object? IBaseSQLConn.ExecuteScalar(string sql, object? parameters)
        {
            return ExecuteScalar(sql, ConvertObjectParameters(parameters));
        }

        Task<DataTable> IBaseSQLConn.GetDataTableAsync(string sql, object? parameters, CancellationToken? cancellationToken)
        {
            return GetDataTableAsync(sql, ConvertObjectParameters(parameters), cancellationToken);
        }

        Task<int> IBaseSQLConn.ExecuteNonQueryAsync(string sql, object? parameters, CancellationToken? cancellationToken)
        {
            return ExecuteNonQueryAsync(sql, ConvertObjectParameters(parameters), cancellationToken);
        }

        Task<object?> IBaseSQLConn.ExecuteScalarAsync(string sql, object? parameters, CancellationToken? cancellationToken)
        {
            return ExecuteScalarAsync(sql, ConvertObjectParameters(parameters), cancellationToken);
        }

        /// <summary>
        /// Called once by each Open or OpenAsync, and the connection it returns is closed after a
        /// single command.
        /// </summary>
        protected abstract TConn GetConnection();

        public abstract DataTable GetDataTable(string sql, List<TParam>? parameters = null);
        public abstract int ExecuteNonQuery(string sql, List<TParam>? parameters = null);
        public abstract object? ExecuteScalar(string sql, List<TParam>? parameters = null);

        public abstract Task<DataTable> GetDataTableAsync(string sql, List<TParam>? parameters = null, CancellationToken? cancellationToken = null);
        public abstract Task<int> ExecuteNonQueryAsync(string sql, List<TParam>? parameters = null, CancellationToken? cancellationToken = null);
    }
}
