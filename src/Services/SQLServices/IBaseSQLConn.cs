/*
 * SQL execution contract. Each operation takes SQL text and an optional parameters object and
 * returns a DataTable, an int or an object. Each has an async form that also accepts an optional
 * cancellation token.
 */
using System.Data;
using System.Data.Common;
using MySql.Data.MySqlClient;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;

namespace LanriNia.Services.SQLServices;

public interface IBaseSQLConn
{
    DataTable GetDataTable(string sql, object parameters = null);
    int ExecuteNonQuery(string sql, object parameters = null);
    object ExecuteScalar(string sql, object parameters = null);

    // async counterparts
    Task<DataTable> GetDataTableAsync(string sql, object parameters = null, CancellationToken? cancellationToken = null);
    Task<int> ExecuteNonQueryAsync(string sql, object parameters = null, CancellationToken? cancellationToken = null);
    Task<object> ExecuteScalarAsync(string sql, object parameters = null, CancellationToken? cancellationToken = null);
}
