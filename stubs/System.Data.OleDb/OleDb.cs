// Stand-in for Windows' OLE DB layer and its Excel provider (Microsoft.Jet.OLEDB.4.0, Microsoft.ACE.OLEDB.12.0),
// which work on Windows only. It holds just the members that TalsaVo's clsLogic.ReadExcel calls, and hands the
// reading of .xls and .xlsx workbooks to the ExcelDataReader package.
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ExcelDataReader;

namespace System.Data.OleDb
{
    public static class OleDbSchemaGuid
    {
        /// <summary>
        /// A new random GUID on each run, unlike the real field, which holds one fixed GUID.
        /// </summary>
        public static readonly Guid Tables = Guid.NewGuid();
    }

    public sealed class OleDbConnection : IDisposable
    {
        #region Properties
        internal DataSet Workbook { get; } = new DataSet();
        #endregion

        #region Variable
        readonly string strDataSource;
        #endregion

        #region Public Methods
        public OleDbConnection(string connectionString)
        {
            strDataSource = Regex.Match(connectionString, "Data Source=([^;]+)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        //Reads every sheet: first row as column names (HDR=Yes), every further row as a row
        public void Open()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using (FileStream objStream = File.OpenRead(strDataSource))
            using (IExcelDataReader objReader = ExcelReaderFactory.CreateReader(objStream))
            {
                do
                {
                    DataTable dtSheet = Workbook.Tables.Add(objReader.Name + "$");
                    while (objReader.Read())
                    {
                        object[] objValues = new object[objReader.FieldCount];
                        for (int i = 0; i < objValues.Length; i++)
                        {
                            objValues[i] = objReader.GetValue(i) ?? DBNull.Value;
                        }
                        if (dtSheet.Columns.Count == 0)
                        {
                            foreach (object objName in objValues)
                            {
                                dtSheet.Columns.Add(Convert.ToString(objName), typeof(object));
                            }
                        }
                        else
                        {
                            dtSheet.Rows.Add(objValues);
                        }
                    }
                } while (objReader.NextResult());
            }
        }

        /// <summary>
        /// Ignores both arguments and gives only a TABLE_NAME column, unlike the real method, which
        /// filters by the restrictions and adds catalog, schema and type columns.
        /// </summary>
        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            DataTable dtSchema = new DataTable();
            dtSchema.Columns.Add("TABLE_NAME");
            foreach (DataTable dtSheet in Workbook.Tables)
            {
                dtSchema.Rows.Add(dtSheet.TableName);
            }
            return dtSchema;
        }

        public void Dispose()
        {
            Workbook.Dispose();
        }
        #endregion
    }

    public sealed class OleDbDataAdapter
    {
        #region Variable
        readonly DataTable dtSheet;
        #endregion

        #region Public Methods
        /// <summary>
        /// Uses only the bracketed sheet name; the rest of the query is never run as SQL.
        /// </summary>
        public OleDbDataAdapter(string selectCommandText, OleDbConnection connection)
        {
            dtSheet = connection.Workbook.Tables[Regex.Match(selectCommandText, @"\[(.+)\]").Groups[1].Value];
        }

        public void Fill(DataTable dataTable)
        {
            dataTable.Merge(dtSheet);
        }
        #endregion
    }
}
