// Stand-in for the Jet OLE DB provider (Excel 8.0), which Windows alone has: it reads the
// workbook named by the connection string's Data Source with NPOI's HSSF.
using System.Data.Common;
using System.IO;
using NPOI.HSSF.UserModel;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        private readonly string fileName;

        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            fileName = (string)builder["Data Source"];
        }

        /// <summary>The open workbook; null while the connection is closed.</summary>
        internal HSSFWorkbook Workbook { get; private set; }

        /// <summary>Reads the workbook; a missing file or one that is no workbook throws.</summary>
        public void Open()
        {
            try
            {
                using (FileStream stream = File.OpenRead(fileName))
                    Workbook = new HSSFWorkbook(stream);
            }
            catch (Exception ex)
            {
                throw new OleDbException("Cannot read the workbook '" + fileName + "': " + ex.Message, ex);
            }
        }

        public void Close()
        {
            Workbook = null;
        }
    }
}
