// Stand-in for SQL Server Compact (System.Data.SqlServerCe), whose engine is a Windows DLL that no
// registry here serves: only the members that frmMain calls, handing the work on to SQLite
// through Mono.Data.Sqlite. An ITB file made here is an SQLite file.
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeEngine
    {
        private readonly string _path;

        public SqlCeEngine(string connectionString)
        {
            _path = new SqliteConnectionStringBuilder(connectionString).DataSource;
        }

        public void CreateDatabase()
        {
            SqliteConnection.CreateFile(_path);
        }
    }

    public class SqlCeConnection : IDisposable
    {
        internal readonly SqliteConnection Connection;

        public SqlCeConnection(string connectionString)
        {
            Connection = new SqliteConnection(connectionString);
        }

        public void Open()
        {
            Connection.Open();
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }

    public class SqlCeCommand
    {
        private readonly SqliteCommand _command;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            _command = new SqliteCommand(commandText, connection.Connection);
        }

        public int ExecuteNonQuery()
        {
            return _command.ExecuteNonQuery();
        }
    }

    public class SqlCeDataAdapter
    {
        internal readonly SqliteDataAdapter Adapter;

        public SqlCeDataAdapter(string selectCommandText, string selectConnectionString)
        {
            Adapter = new SqliteDataAdapter(selectCommandText, selectConnectionString);
        }

        public int Fill(DataTable dataTable)
        {
            return Adapter.Fill(dataTable);
        }

        public int Update(DataTable dataTable)
        {
            return Adapter.Update(dataTable);
        }
    }

    public class SqlCeCommandBuilder
    {
        public SqlCeCommandBuilder(SqlCeDataAdapter adapter)
        {
            new SqliteCommandBuilder(adapter.Adapter);
        }
    }
}
