/*
 * Declares an exception type whose only state is the message it passes to Exception.
 */
using System;
using MySql.Data;
using MySql.Data.MySqlClient;

namespace Ion.Storage
{
    public class DatabaseException : Exception
    {
        public DatabaseException(string sMessage) : base(sMessage) { }
    }
}
