/*
 * Looks up the client state for an order number in the Datahub order-number mapping table,
 * matching either the Apport or the sales order number. It returns null when the column holds SQL
 * NULL, and the connection is disposed when the method ends.
 */
using System.Data.SqlClient;

namespace LanriNia.Helpers
{
    public class ClientStateHelper
    {
        public string GetClientStateByOrdernumber(string ordernumber)
        {
            var query = @"SELECT [SalesEntityClientstate]
                           FROM [CCBrokerCollection].[msgbroker].[OrderNumberMapping]
                           WHERE [ApportOrderNumber] = @ordernumber
                           OR [SalesOrdernumber] = @ordernumber";
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@ordernumber", ordernumber));
            using var connection = ConnectionManager.GetDatahubConnection();
            var state = SqlHelper.ExecuteScalarMsSql(query, connection, parameters);
            return state is DBNull ? null : (string)state;
        }
    }
}
