// Stand-in for System.Data.OleDb, which works on Windows only: just the members Program.cs calls,
// each handed on to System.Data.Odbc. The OLE DB connection string goes to ODBC as it is.
using System.Data.Odbc;

namespace System.Data.OleDb
{
    /// <summary>
    /// Unlike the System.Data.OleDb class, this one does not implement IDisposable, so a using
    /// statement on it will not compile.
    /// </summary>
    public class OleDbConnection
    {
        internal readonly OdbcConnection Odbc;

        public OleDbConnection(string connectionString)
        {
            Odbc = new OdbcConnection(connectionString);
        }

        public ConnectionState State => Odbc.State;

        public void Open() => Odbc.Open();

        public void Close() => Odbc.Close();
    }

    public class OleDbCommand
    {
        internal readonly OdbcCommand Odbc;

        public OleDbCommand(string sql, OleDbConnection connection)
        {
            Odbc = new OdbcCommand(sql, connection.Odbc);
        }

        /// <summary>
        /// This returns the ODBC collection, where System.Data.OleDb returns an
        /// OleDbParameterCollection.
        /// </summary>
        public OdbcParameterCollection Parameters => Odbc.Parameters;

        public object ExecuteScalar() => Odbc.ExecuteScalar();

        public int ExecuteNonQuery() => Odbc.ExecuteNonQuery();
    }

    public class OleDbDataAdapter
    {
        private readonly OdbcDataAdapter Odbc;

        public OleDbDataAdapter(OleDbCommand command)
        {
            Odbc = new OdbcDataAdapter(command.Odbc);
        }

        public void Dispose() => Odbc.Dispose();
    }
}
