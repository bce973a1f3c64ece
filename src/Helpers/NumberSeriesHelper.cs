/*
 * Issues numbers from per-series rows of a NumberSeries table, keyed by the enum value's name.
 * GetNumber reads LastUsedID and can advance it in the same statement, GetNumberFormatted adds a
 * prefix and zero padding to that result, and IncrementNumber advances a series on its own. The
 * read-only path leaves the stored value unchanged, so it moves only through the increment query
 * or IncrementNumber.
 */
using LanriNia.Models.Helpers.NumberSeriesHelper;
using System.Data;
using LanriNia.Models.Helpers.NumberSeriesHelper.Enums;

namespace LanriNia.Helpers
{
    public static class NumberSeriesHelper
    {
        /// <summary>
        /// Example with LastUsedID 41: by default the result is 42 and the row stays at 41. With
        /// autoIncrementNumberSeries the row becomes 42 and the OUTPUT clause still yields 41, so
        /// the result is again 42. With autoIncrementOutput false the result is 41.
        /// </summary>
        public static int GetNumber(NumberSeriesName seriesName, bool autoIncrementOutput = true, bool autoIncrementNumberSeries = false)
        {
            string sql = $@"SELECT [LastUsedID]
                           FROM [DatahubConfig].[Config].[NumberSeries]
                           WHERE [Name] = @seriesName ";

            List<System.Data.SqlClient.SqlParameter> parameters = new()
            {
                 new System.Data.SqlClient.SqlParameter("@seriesName", seriesName.ToString())
            };

            // Read and increment in one statement, which gives LastUsedID as it was before the
            // increment, so two callers at the same time never get the same value.
            string incrementSql = $@"UPDATE [DatahubConfig].[Config].[NumberSeries]
                           SET [LastUsedID] = [LastUsedID] + 1
                           OUTPUT INSERTED.[LastUsedID] - 1 AS [LastUsedID]
                           WHERE [Name] = @seriesName";

            // The same query runs twice, so the series table is read two times per call; with
            // autoIncrementNumberSeries the second read is the increment above.
            SqlHelper.GetDataTableMsSql(sql, ConnectionManager.GetDatahubConnection(), parameters);

            var dtSeries = SqlHelper.GetDataTableMsSql(autoIncrementNumberSeries ? incrementSql : sql, ConnectionManager.GetDatahubConnection(), parameters);

            // A series name with no row gives an empty table, and Rows[0] then throws instead of
            // returning a number.
            var latestUsedNumber = dtSeries.Rows[0].Field<Int32>("LastUsedID");

            if (autoIncrementOutput)
            {
                return (latestUsedNumber + 1);
            }

            return latestUsedNumber;
        }

        /// <summary>
        /// A name with no matching row updates nothing and raises no error; the affected-row count
        /// is discarded.
        /// </summary>
        public static void IncrementNumber(NumberSeriesName seriesName)
        {
            string sql = $@"UPDATE [DatahubConfig].[Config].[NumberSeries]
                           SET [LastUsedID] = [LastUsedID] + 1
                           WHERE [Name] = @seriesName";

            List<System.Data.SqlClient.SqlParameter> parameters = new()
            {
                 new System.Data.SqlClient.SqlParameter("@seriesName", seriesName.ToString())
            };

            _ = SqlHelper.ExecuteNonQueryMsSql(sql, ConnectionManager.GetDatahubConnection(), parameters);
        }

        /// <summary>
        /// When GetNumber returns 42, this gives "F000000042" for FictionalBoxID and
        /// "BSN0000000042" for BlankShipmentNumber; longer numbers are not truncated. ShoppingFeed
        /// throws, and any other series returns an empty string without querying.
        /// </summary>
        public static string GetNumberFormatted(NumberSeriesName seriesName, bool autoIncrementOutput = true, bool autoIncrementNumberSeries = false)
        {
            string output = "";

            switch (seriesName)
            {
                case NumberSeriesName.FictionalBoxID:

                    var fictionalBoxIDNum = GetNumber(seriesName: seriesName, autoIncrementOutput: autoIncrementOutput, autoIncrementNumberSeries: autoIncrementNumberSeries);
                    output = "F" + fictionalBoxIDNum.ToString().PadLeft(9, '0');

                    break;
                case NumberSeriesName.BlankShipmentNumber:

                    var receiptNum = GetNumber(seriesName: seriesName, autoIncrementOutput: autoIncrementOutput, autoIncrementNumberSeries: autoIncrementNumberSeries);
                    output = "BSN" + receiptNum.ToString().PadLeft(10, '0');

                    break;
                case NumberSeriesName.ShoppingFeed:
                    throw new NotImplementedException();
                default: break;
            }

            return output;
        }
    }
}
