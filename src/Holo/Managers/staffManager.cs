/*
 * Appends one row to system_stafflog, recording a staff action with its actor, its target, a
 * message, a note and the current time.
 */
using System;
using Eucalypt;
using Ion.Storage;

namespace Holo.Managers
{
    public static class staffManager
    {
        public static void addStaffMessage(string Action, int userID, int targetID, string Message, string Note)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("action", Action);
                dbClient.AddParamWithValue("userid", userID);
                dbClient.AddParamWithValue("targetid", targetID);
                dbClient.AddParamWithValue("message", Message);
                dbClient.AddParamWithValue("note", Note);
                // The time is stored as the text of DateTime.Now in the current culture's format,
                // not as a database date value.
                dbClient.AddParamWithValue("time", DateTime.Now.ToString());
                dbClient.runQuery("INSERT INTO system_stafflog (action,userid,targetid,message,note,timestamp) VALUES (@action, @userid, @targetid, @message, @note, @time)");
            }
        }
    }
}
