using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Text;

namespace DataAccessLayer
{
    /// <summary>
    /// An open connection to an encrypted SQLite database file.
    /// </summary>
    public class Database : IDisposable
    {
        private readonly SqliteConnection connection;

        public Database(string path, string password)
        {
            var builder = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false };
            connection = new SqliteConnection(builder.ToString());
            connection.Open();
            // The key is given before any statement runs: the cipher library reads no page before it.
            SQLitePCL.raw.sqlite3_key(connection.Handle, Encoding.UTF8.GetBytes(password));
        }

        /// <summary>
        /// Runs the query and gives the first column of each row.
        /// </summary>
        public List<T> QueryColumn<T>(string sql)
        {
            var result = new List<T>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        result.Add(reader.GetFieldValue<T>(0));
                }
            }
            return result;
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }
}
