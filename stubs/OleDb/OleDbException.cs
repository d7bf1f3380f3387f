// Stand-in for the Jet OLE DB provider (Excel 8.0), which Windows alone has: the error it raises
// for a file that is missing or no workbook, or a sheet that the workbook lacks.
using System.Data.Common;

namespace System.Data.OleDb
{
    public class OleDbException : DbException
    {
        public OleDbException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
