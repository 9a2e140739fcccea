using System;
using System.Data;
using Holo;
using MySql.Data.MySqlClient;

namespace Ion.Storage
{
    /// <summary>
    /// One open connection with the parameters of its queries. Parameters stay until ClearParams,
    /// so several queries can share them. A failing query is logged and gives an empty result.
    /// </summary>
    public class DatabaseClient : IDisposable
    {
        private MySqlConnection Connection;
        private readonly MySqlCommand Command;

        internal DatabaseClient(MySqlConnection Connection)
        {
            this.Connection = Connection;
            this.Command = Connection.CreateCommand();
        }

        /// <summary>
        /// Adding a name that is already there replaces its value.
        /// </summary>
        public void AddParamWithValue(string sParam, object Value)
        {
            string Name = "@" + sParam;
            if (Command.Parameters.Contains(Name))
                Command.Parameters[Name].Value = Value;
            else
                Command.Parameters.AddWithValue(Name, Value);
        }

        public void ClearParams()
        {
            Command.Parameters.Clear();
        }

        public void runQuery(string sQuery)
        {
            runQueryCount(sQuery);
        }

        /// <summary>The number of rows the query changed, 0 when it failed.</summary>
        public int runQueryCount(string sQuery)
        {
            Command.CommandText = sQuery;
            try
            {
                return Command.ExecuteNonQuery();
            }
            catch (MySqlException e)
            {
                logError(sQuery, e);
                return 0;
            }
        }

        /// <summary>The ID of the inserted row, 0 when the insert failed.</summary>
        public int insertAndGetID(string sQuery)
        {
            Command.CommandText = sQuery;
            try
            {
                Command.ExecuteNonQuery();
                return (int)Command.LastInsertedId;
            }
            catch (MySqlException e)
            {
                logError(sQuery, e);
                return 0;
            }
        }

        /// <summary>The first column of the first row, 0 when there is none or it is NULL.</summary>
        public int getInt(string sQuery)
        {
            DataTable Table = getTable(sQuery);
            if (Table.Rows.Count == 0 || Table.Columns.Count == 0 || Table.Rows[0][0] == DBNull.Value)
                return 0;
            return Convert.ToInt32(Table.Rows[0][0]);
        }

        /// <summary>
        /// The first row. When nothing matched, a row of an empty table without columns.
        /// </summary>
        public DataRow getRow(string sQuery)
        {
            DataTable Table = getTable(sQuery);
            if (Table.Rows.Count > 0)
                return Table.Rows[0];
            return new DataTable().NewRow();
        }

        public DataTable getTable(string sQuery)
        {
            Command.CommandText = sQuery;
            DataTable Table = new DataTable();
            try
            {
                using (MySqlDataAdapter Adapter = new MySqlDataAdapter(Command))
                    Adapter.Fill(Table);
            }
            catch (MySqlException e)
            {
                logError(sQuery, e);
                return new DataTable();
            }
            return Table;
        }

        public bool findsResult(string sQuery)
        {
            return getTable(sQuery).Rows.Count > 0;
        }

        /// <summary>
        /// Hands the connection back to the pool.
        /// </summary>
        public void Dispose()
        {
            if (Connection == null)
                return;
            Command.Dispose();
            Connection.Close();
            Connection = null;
        }

        private static void logError(string sQuery, MySqlException e)
        {
            Out.WriteError("Database: query failed (" + e.Message + "): " + sQuery);
        }
    }
}
