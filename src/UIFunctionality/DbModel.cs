using Npgsql;
using System.Data;

namespace UIFunctionality
{
    /// <summary>
    /// The PostgreSQL settings of the service, and a query helper that uses a connection of its
    /// own, so it never meets the service's shared connection half open.
    /// </summary>
    public class DbModel
    {
        #region file declaration
        private readonly string host;
        private readonly string port;
        private readonly string username;
        private readonly string password;
        private readonly string database;
        #endregion

        public DbModel(string host, string port, string username, string password, string database)
        {
            this.host = host;
            this.port = port;
            this.username = username;
            this.password = password;
            this.database = database;
        }

        /// <summary>
        /// Port is the plain text of appsettings.json and must hold a number.
        /// </summary>
        public string ConnectionString()
        {
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder
            {
                Host = host,
                Port = int.Parse(port),
                Username = username,
                Password = password,
                Database = database
            };
            return builder.ConnectionString;
        }

        /// <summary>
        /// Runs the SELECT with its parameters and returns every row it reads.
        /// </summary>
        public DataTable ExecuteSelectCommand(string sql, NpgsqlParameter[] parameters)
        {
            DataTable table = new DataTable();
            using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString()))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                command.Parameters.AddRange(parameters);
                connection.Open();
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    table.Load(reader);
                }
            }
            return table;
        }
    }
}
