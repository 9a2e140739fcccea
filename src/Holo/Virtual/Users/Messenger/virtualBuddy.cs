using System;
using System.Data;
using System.Text;
using Holo.Managers;
using Ion.Storage;

namespace Holo.Virtual.Users.Messenger
{
    /// <summary>
    /// A view of another user as seen from a buddy list. The details come from the users
    /// table; online status is looked up on demand.
    /// </summary>
    internal class virtualBuddy
    {
        internal readonly int userID;
        internal readonly string Username;
        private readonly bool isMale;
        private readonly string lastVisit;

        private string consoleMission;
        private string figure = "";

        private bool online;
        private bool inRoom;

        internal virtualBuddy(int userID, string username, string sex, string consoleMission, string lastVisit)
        {
            this.userID = userID;
            this.Username = clean(username);
            // A null sex or anything other than "F" (ignoring case and surrounding spaces) counts
            // as male, so " f " is female and "" is male.
            this.isMale = sex == null || sex.Trim().ToUpper() != "F";
            this.consoleMission = clean(consoleMission);
            this.lastVisit = clean(lastVisit);

            // Takes the status at creation, so a later refresh() reports only changes made after
            // this point.
            refresh();
        }

        /// <summary>
        /// Loads a single account straight from the database.
        /// </summary>
        internal static virtualBuddy load(int userID)
        {
            // Ids of zero or below are answered with null without touching the database.
            if (userID <= 0)
                return null;

            DataRow dRow;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                dRow = dbClient.getRow("SELECT id,name,sex,consolemission,lastvisit FROM users WHERE id = @userid LIMIT 1");
            }

            // A row without a "name" column is treated as no such account.
            if (!dRow.Table.Columns.Contains("name"))
                return null;

            return fromRow(dRow);
        }

        internal static virtualBuddy fromRow(DataRow dRow)
        {
            return new virtualBuddy(Convert.ToInt32(dRow["id"]),
                                    Convert.ToString(dRow["name"]),
                                    Convert.ToString(dRow["sex"]),
                                    Convert.ToString(dRow["consolemission"]),
                                    Convert.ToString(dRow["lastvisit"]));
        }
        #region Status

        internal bool Online
        {
            get { return online; }
        }

        /// <summary>
        /// Recalculates the online status and the current figure by checking whether the
        /// user currently has an active session on this machine. Returns true if anything
        /// a friend can see has changed, so the caller knows a refresh packet is due.
        /// </summary>
        internal bool refresh()
        {
            bool nextOnline = false;
            bool nextInRoom = false;
            // Starts from the current values, so an offline user keeps the last known figure and
            // mission.
            string nextFigure = figure;
            string nextConsoleMission = consoleMission;

            virtualUser user = userManager.getUser(userID);
            if (user != null && user._isLoggedIn)
            {
                nextOnline = true;
                nextInRoom = user.Room != null && user.roomUser != null;

                // the values a session is holding are the ones that get shown
                if (user._Figure != null)
                    nextFigure = clean(user._Figure);
                if (user._consoleMission != null)
                    nextConsoleMission = clean(user._consoleMission);
            }

            // Any one of the four values differing counts as a change; a new figure alone triggers
            // a refresh.
            bool hasChanged = (nextOnline != online ||
                               nextInRoom != inRoom ||
                               nextFigure != figure ||
                               nextConsoleMission != consoleMission);

            online = nextOnline;
            inRoom = nextInRoom;
            figure = nextFigure;
            consoleMission = nextConsoleMission;

            return hasChanged;
        }
        #endregion

        #region Packets
        /// <summary>
        /// Encodes this buddy the way the friend list expects, without any leading marker.
        /// </summary>
        internal string serialize()
        {
            StringBuilder packet = new StringBuilder();
            packet.Append(Encoding.encodeVL64(userID));
            packet.Append(Username).Append(Convert.ToChar(2));
            packet.Append(isMale ? "I" : "H"); //Gender male ("I" on, "H" off)
            packet.Append(online ? "I" : "H"); //Online ("I" on, "H" off)
            // The in-room flag is sent only while online, even if inRoom was set earlier.
            packet.Append((online && inRoom) ? "I" : "H"); //In room ("I" on, "H" off)
            // The figure is left empty for offline buddies even though the last known one is kept.
            packet.Append(online ? figure : "").Append(Convert.ToChar(2));
            packet.Append("H"); //ConsoleMotto allow offline
            packet.Append(consoleMission).Append(Convert.ToChar(2));
            packet.Append(lastVisit).Append(Convert.ToChar(2));
            return packet.ToString();
        }
        #endregion

        /// <summary>
        /// Replaces the control characters (such as line breaks) that would later decode
        /// into the middle of a packet with spaces.
        /// </summary>
        internal static string clean(string Text)
        {
            // Null and empty both come back as "", so callers can append the result directly.
            if (string.IsNullOrEmpty(Text))
                return "";

            char[] chars = Text.ToCharArray();
            for (int index = 0; index < chars.Length; index++)
            {
                // Anything below 32 includes char 2, the field separator used by serialize();
                // "a\nb" becomes "a b".
                if (chars[index] < 32)
                    chars[index] = ' ';
            }
            return new string(chars);
        }
    }
}
