/*
 * Reads printer settings from SQL Server. The two obsolete methods return rows from the BelreNix
 * table, either as a raw DataTable or as a single path string, while GetPrinters maps every row of
 * the Printers table to a Printer object.
 */
using LanriNia.Models.Helpers.PrinterHelper;
using System.Data;

namespace LanriNia.Helpers
{
    public static class PrinterHelper
    {

        [Obsolete("This method is obsolete. Use GetPrinters() which returns a list of Printer objects instead.")]
        public static System.Data.DataTable GetBelreNix(string filterBy = "", string value = "")
        {
            string sqlStatement = "";

            List<System.Data.SqlClient.SqlParameter> parameters = null;

            if (filterBy != "" && value != "")
            {
                string column = "[" + filterBy.Trim('[', ']').Replace("]", "]]") + "]";
                sqlStatement = "SELECT * FROM[DatahubConfig].[Config].[BelreNix] WHERE " + column + " = @value";
                parameters = new()
                {
                     new System.Data.SqlClient.SqlParameter("@value", (object)value ?? DBNull.Value)
                };
            }
            else
            {
                sqlStatement = "SELECT * FROM[DatahubConfig].[Config].[BelreNix]";
            }

            System.Data.DataTable dtPrinters = SqlHelper.GetDataTableMsSql(sqlStatement, ConnectionManager.GetDatahubConnection(), parameters);

            return dtPrinters;
        }

        [Obsolete("This method is obsolete. Use GetPrinters() which returns a list of Printer objects instead.")]
        public static string GetPrinterUNCPath(string printerKey)
        {
            string SQL = "SELECT [PrinterPath] FROM [DatahubConfig].[Config].[BelreNix] WHERE [PrinterSFnumber] = @printerKey";

            List<System.Data.SqlClient.SqlParameter> parameters = new()
            {
                 new System.Data.SqlClient.SqlParameter("@printerKey", printerKey)
            };

            var dtPrinter = SqlHelper.GetDataTableMsSql(SQL, ConnectionManager.GetDatahubConnection(), parameters);

            if (dtPrinter.Rows.Count > 0)
            {
                return dtPrinter.Rows[0][0].ToString();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Row order is whatever the query returns, as it has no ORDER BY. The Type text must match
        /// a PrinterType name exactly, since Enum.Parse is case-sensitive and throws on unknown
        /// text. A NULL in ID, Active or CreatedTimestamp makes Field throw, while NULL string
        /// columns become null.
        /// </summary>
        public static List<Printer> GetPrinters()
        {
            List<Printer> listPrinters = [];

            var dtPrinters = SqlHelper.GetDataTableMsSql(@"SELECT [ID]
                                                                 ,[Name]
                                                                 ,[Path]
                                                                 ,[Type]
                                                                 ,[LasernetPrinterBaseName]
                                                                 ,[WarehouseFSNumber]
                                                                 ,[Active]
                                                                 ,[CreatedTimestamp]
                                                           FROM [DatahubConfig].[Config].[Printers]", ConnectionManager.GetDatahubConnection());

            foreach (System.Data.DataRow row in dtPrinters.Rows)
            {
                listPrinters.Add(new Printer(
                    row.Field<Int32>("ID"),
                    row.Field<string>("Name"),
                    row.Field<string>("Path"),
                    Enum.Parse<PrinterType>(row.Field<string>("Type")),
                    row.Field<string>("LasernetPrinterBaseName"),
                    row.Field<string>("WarehouseFSNumber"),
                    row.Field<bool>("Active"),
                    row.Field<DateTime>("CreatedTimestamp")
                ));
            }

            return listPrinters;
        }
    }
}
