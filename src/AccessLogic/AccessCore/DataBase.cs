using System;
using System.Configuration;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;

namespace AccessLogic.AccessCore
{
    /// <summary>
    /// Runs the queries of every AccessLogic class on the SQLite database named by the
    /// "AccessTrack" connection string, and creates the database from schema.sql when it is missing.
    /// </summary>
    public static class DataBase
    {
        #region Fields

        private static readonly object _lock = new object();

        private static string _databasePath;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the database file; by default the "Data Source" of the "AccessTrack" connection string,
        /// a relative path being taken beside the program.
        /// </summary>
        public static string DatabasePath
        {
            get
            {
                if (_databasePath == null)
                {
                    ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings["AccessTrack"];
                    SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder(setting != null ? setting.ConnectionString : "Data Source=accesstrack.db");
                    _databasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, builder.DataSource);
                }
                return _databasePath;
            }
            set { _databasePath = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Creates the database from schema.sql (beside the program) when the file does not exist yet.
        /// </summary>
        public static void EnsureCreated()
        {
            lock (_lock)
            {
                if (File.Exists(DatabasePath))
                {
                    return;
                }
                string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
                Execute(schema);
            }
        }

        /// <summary>
        /// Runs a query and returns its rows; the arguments are bound as @p0, @p1, ...
        /// </summary>
        public static DataTable Query(string sql, params object[] args)
        {
            lock (_lock)
            {
                using (SqliteConnection connection = Open())
                using (SqliteCommand command = BuildCommand(connection, sql, args))
                using (SqliteDataAdapter adapter = new SqliteDataAdapter(command))
                {
                    DataTable table = new DataTable();
                    adapter.Fill(table);
                    return table;
                }
            }
        }

        /// <summary>
        /// Runs one or more statements and returns the count of rows they changed.
        /// </summary>
        public static int Execute(string sql, params object[] args)
        {
            lock (_lock)
            {
                using (SqliteConnection connection = Open())
                using (SqliteCommand command = BuildCommand(connection, sql, args))
                {
                    return command.ExecuteNonQuery();
                }
            }
        }

        #endregion

        #region Private Methods

        private static SqliteConnection Open()
        {
            SqliteConnection connection = new SqliteConnection("Data Source=" + DatabasePath);
            connection.Open();
            return connection;
        }

        private static SqliteCommand BuildCommand(SqliteConnection connection, string sql, object[] args)
        {
            SqliteCommand command = new SqliteCommand(sql, connection);
            for (int i = 0; i < args.Length; i++)
            {
                object value = args[i];
                if (value is DateTime)
                {
                    value = ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss");
                }
                else if (value is bool)
                {
                    value = (bool)value ? 1 : 0;
                }
                command.Parameters.Add(new SqliteParameter("@p" + i, value ?? DBNull.Value));
            }
            return command;
        }

        #endregion
    }
}
