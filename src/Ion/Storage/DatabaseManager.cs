/*
 * Holds the connection settings of one MySQL database. Every GetClient call opens a fresh pooled
 * MySqlConnection and wraps it in a DatabaseClient, which the caller must dispose. The host and
 * port go through DatabaseCompat.resolve on every call, so the address actually used can differ
 * from the configured one.
 */
using System;
using MySql.Data.MySqlClient;

namespace Ion.Storage
{
    /// <summary>
    /// Hands out clients of one database on one server. The connector pools the connections.
    /// </summary>
    public class DatabaseManager
    {
        private readonly string mHost;
        private readonly uint mPort;
        private readonly string mUsername;
        private readonly string mPassword;
        private readonly Database mDatabase;

        public DatabaseManager(string sHost, uint Port, string sUsername, string sPassword, Database pDatabase)
        {
            mHost = sHost;
            mPort = Port;
            mUsername = sUsername;
            mPassword = sPassword;
            mDatabase = pDatabase;
        }

        /// <summary>
        /// Opens a connection through the address DatabaseCompat.resolve gives. A failure to
        /// connect throws DatabaseException.
        /// </summary>
        public DatabaseClient GetClient()
        {
            string Host;
            uint Port;
            // The address is resolved on each call, not once in the constructor.
            DatabaseCompat.resolve(mHost, mPort, out Host, out Port);

            MySqlConnectionStringBuilder Builder = new MySqlConnectionStringBuilder();
            Builder.Server = Host;
            Builder.Port = Port;
            Builder.UserID = mUsername;
            Builder.Password = mPassword;
            Builder.Database = mDatabase.Name;
            // The connector pools connections by connection string, so every client built here
            // shares one pool bounded by the Database's minimum and maximum sizes.
            Builder.Pooling = true;
            Builder.MinimumPoolSize = mDatabase.minPoolSize;
            Builder.MaximumPoolSize = mDatabase.maxPoolSize;

            MySqlConnection Connection = new MySqlConnection(Builder.ConnectionString);
            try
            {
                Connection.Open();
            }
            catch (Exception e)
            {
                // The unopened connection is disposed before the error is thrown. The message
                // names the configured host and port, not the resolved ones.
                Connection.Dispose();
                throw new DatabaseException("Could not connect to database " + mDatabase.Name + " on " + mHost + ":" + mPort + ": " + e.Message);
            }
            return new DatabaseClient(Connection);
        }
    }
}
