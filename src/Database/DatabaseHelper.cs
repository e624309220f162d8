namespace LMANHelper.Database
{
    using System.Collections.Generic;
    using Microsoft.Data.Sqlite;

    /// <summary>
    /// The SQLite database in which the syslog receiver keeps records until they are written to
    /// file. Receivers and timers use it from several threads, so each use takes the connection's lock.
    /// </summary>
    public static class DatabaseHelper
    {
        private static SqliteConnection connection;

        /// <summary>
        /// Opens AppMainPath + DatabaseFileName, creating the file and its table when missing.
        /// </summary>
        public static void OpenDatabase()
        {
            connection = new SqliteConnection("Data Source=" + Configurations.AppMainPath + Configurations.con.DatabaseFileName);
            connection.Open();
            Execute("CREATE TABLE IF NOT EXISTS SyslogRecords (Id INTEGER PRIMARY KEY, Line TEXT NOT NULL)", null);
        }

        public static void AddRecord(string line)
        {
            Execute("INSERT INTO SyslogRecords (Line) VALUES ($value)", line);
        }

        /// <summary>
        /// The stored records by id, in the order received.
        /// </summary>
        public static List<KeyValuePair<long, string>> ReadRecords()
        {
            List<KeyValuePair<long, string>> records = new List<KeyValuePair<long, string>>();
            lock (connection)
            {
                using (SqliteCommand command = new SqliteCommand("SELECT Id, Line FROM SyslogRecords ORDER BY Id", connection))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        records.Add(new KeyValuePair<long, string>(reader.GetInt64(0), reader.GetString(1)));
                    }
                }
            }
            return records;
        }

        public static void DeleteRecordsUpTo(long id)
        {
            Execute("DELETE FROM SyslogRecords WHERE Id <= $value", id);
        }

        private static void Execute(string sql, object value)
        {
            lock (connection)
            {
                using (SqliteCommand command = new SqliteCommand(sql, connection))
                {
                    if (value != null)
                    {
                        command.Parameters.AddWithValue("$value", value);
                    }
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
