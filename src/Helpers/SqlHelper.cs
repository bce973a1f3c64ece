/*
 * Runs ad hoc SQL against SQL Server, PostgreSQL and MySQL and returns a DataTable, an
 * affected-row count or a scalar. Every method that takes parameters copies them into fresh
 * parameter objects holding only name and value. Because a parameter object can belong to only one
 * command, this lets one list serve several calls, as NumberSeriesHelper does, but declared types,
 * sizes and directions are dropped. The SQL Server table and non-query helpers open a closed
 * connection and close it afterwards, the PostgreSQL table and non-query helpers close it but
 * never open it, and the rest neither open nor close.
 */
using MySql.Data.MySqlClient;
using Npgsql;
using System.Data;
using System.Data.SqlClient;

namespace LanriNia.Helpers
{
    public static class SqlHelper
    {

        /// <summary>
        /// CommandTimeout is 600 seconds. The finally block closes the connection even if the
        /// caller had opened it, so a connection does not stay open across calls; errors from Fill
        /// still propagate.
        /// </summary>
        public static DataTable GetDataTableMsSql(string SQL, SqlConnection conn, List<SqlParameter> parameters = null)
        {
            DataTable dt = new();

            SqlCommand cmd = new(SQL, conn)
            {
                CommandTimeout = 600,
            };

            if (conn.State == ConnectionState.Closed)
                conn.Open();

            if (parameters != null)
            {
                foreach (SqlParameter param in parameters)
                {
                    cmd.Parameters.Add(new SqlParameter(param.ParameterName, param.Value));
                }
            }

            SqlDataAdapter adapter = new(cmd);
            try
            {
                adapter.Fill(dt);
            }
            finally
            {
                conn.Close();
                adapter.Dispose();
            }

            return dt;
        }

        /// <summary>
        /// Needs an already open connection, which is closed after the rows are loaded; the
        /// provider's default timeout applies.
        /// </summary>
        public static DataTable GetDataTableNpgSql(string query, NpgsqlConnection conn, List<NpgsqlParameter> parameters = null)
        {
            DataTable dt = new();
            NpgsqlCommand cmd = new(query, conn);

            if (parameters != null)
            {
                foreach (NpgsqlParameter param in parameters)
                {
                    cmd.Parameters.Add(new NpgsqlParameter(param.ParameterName, param.Value));
                }
            }

            dt.Load(cmd.ExecuteReader());
            conn.Close();

            return dt;
        }

        /// <summary>
        /// Needs an open connection and leaves it open for the caller to close.
        /// </summary>
        public static DataTable GetDataTableMySql(string query, MySqlConnection conn, List<MySqlParameter> parameters = null)
        {
            DataTable dt = new();
            MySqlCommand cmd = new(query, conn);

            if (parameters != null)
            {
                foreach (MySqlParameter param in parameters)
                {
                    cmd.Parameters.Add(new MySqlParameter(param.ParameterName, param.Value));
                }
            }

            dt.Load(cmd.ExecuteReader());

            return dt;
        }

        /// <summary>
        /// Returns the affected-row count from ExecuteNonQuery, with the same 600-second timeout
        /// and open and close handling as GetDataTableMsSql.
        /// </summary>
        public static int ExecuteNonQueryMsSql(string SQL, SqlConnection conn, List<SqlParameter> parameters = null)
        {

            SqlCommand cmd = new SqlCommand(SQL, conn);
            cmd.CommandTimeout = 600;

            if (conn.State == ConnectionState.Closed)
                conn.Open();

            if (parameters != null)
            {
                foreach (SqlParameter param in parameters)
                {
                    cmd.Parameters.Add(new SqlParameter(param.ParameterName, param.Value));
                }
            }

            int retval;
            try
            {
                retval = cmd.ExecuteNonQuery();
            }
            finally
            {
                conn.Close();
            }

            return retval;
        }

        /// <summary>
        /// Needs an open connection; the finally block closes it whether the command succeeds or
        /// throws.
        /// </summary>
        public static int ExecuteNonQueryNpgSql(string query, NpgsqlConnection conn, List<NpgsqlParameter> parameters = null)
        {
            NpgsqlCommand cmd = new(query, conn);
            int retval = 0;

            try
            {
                if (parameters != null)
                {
                    foreach (NpgsqlParameter param in parameters)
                    {
                        cmd.Parameters.Add(new NpgsqlParameter(param.ParameterName, param.Value));
                    }
                }

                retval = cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                conn.Close();
            }

            return retval;
        }

        /// <summary>
        /// Uses a 600-second timeout; the connection must already be open and stays open.
        /// </summary>
        public static int ExecuteNonQueryMySql(string query, MySqlConnection conn, List<MySqlParameter> parameters = null)
        {
            MySqlCommand cmd = new(query, conn);
            cmd.CommandTimeout = 600;

            if (parameters != null)
            {
                foreach (MySqlParameter param in parameters)
                {
                    cmd.Parameters.Add(new MySqlParameter(param.ParameterName, param.Value));
                }
            }

            var retval = cmd.ExecuteNonQuery();

            return retval;
        }

        public static object ExecuteScalarMySql(string query, MySqlConnection conn, List<MySqlParameter> parameters = null)
        {
            MySqlCommand cmd = new(query, conn);

            if (parameters != null)
            {
                foreach (MySqlParameter param in parameters)
                {
                    cmd.Parameters.Add(new MySqlParameter(param.ParameterName, param.Value));
                }
            }

            var retval = cmd.ExecuteScalar();

            return retval;
        }

        public static object ExecuteScalarNpgSql(string query, NpgsqlConnection conn, List<NpgsqlParameter> parameters = null)
        {
            NpgsqlCommand cmd = new(query, conn);

            if (parameters != null)
            {
                foreach (NpgsqlParameter param in parameters)
                {
                    cmd.Parameters.Add(new NpgsqlParameter(param.ParameterName, param.Value));
                }
            }

            var retval = cmd.ExecuteScalar();

            return retval;
        }

        /// <summary>
        /// Like the MySQL and PostgreSQL scalar helpers, this returns the first column of the first
        /// row, null when there are no rows, and DBNull when that value is NULL. The connection
        /// must be open and is left open.
        /// </summary>
        public static object ExecuteScalarMsSql(string query, SqlConnection conn, List<SqlParameter> parameters = null)
        {
            SqlCommand cmd = new(query, conn);

            if (parameters != null)
            {
                foreach (SqlParameter param in parameters)
                {
                    cmd.Parameters.Add(new SqlParameter(param.ParameterName, param.Value));
                }
            }

            var retval = cmd.ExecuteScalar();

            return retval;
        }

        //Does not close or open a new connection, connection needs to be open prior to calling this method!
        public static bool BulkInsertMsSql(DataTable dt, string destinationTable, SqlConnection conn)
        {
            // Returns true on success; any failure is thrown by WriteToServer rather than
            // returned. Mapping each DataTable column by name means the source column order does
            // not matter, but every column name must exist in the destination table.
            using (SqlBulkCopy bulkCopy = new(conn))
            {
                bulkCopy.DestinationTableName = destinationTable;
                bulkCopy.BulkCopyTimeout = 600;

                foreach (DataColumn col in dt.Columns) 
                {
                //This makes sure we are actually matching the columns we have
                  bulkCopy.ColumnMappings.Add(col.ColumnName, col.ColumnName);
                }

                bulkCopy.WriteToServer(dt);
            }

            return true;
        }
    }
}
