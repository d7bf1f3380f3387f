// Stand-in for the Jet OLE DB provider (Excel 8.0), which Windows alone has: a command holds one
// "SELECT * FROM [Sheet$]" or "SELECT * FROM [Sheet$A1:J2]" over its connection.
namespace System.Data.OleDb
{
    public class OleDbCommand
    {
        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }

        public string CommandText { get; }

        public OleDbConnection Connection { get; }
    }
}
