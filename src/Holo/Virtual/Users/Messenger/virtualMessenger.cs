/*
 * Keeps one user's buddy list in memory and builds the client's login, friend request and status
 * update packets from it. Every read or write of the buddy dictionary takes buddyLock, and
 * addBuddy and removeBuddy send to the owner only after releasing it. The constructor first
 * deletes broken friendship and request rows for the user and then loads the list. The static
 * methods touch only the database tables, never the in-memory list, so callers pair them with
 * addBuddy or removeBuddy themselves. Once Clear has run, later add and remove calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Holo.Managers;
using Ion.Storage;

namespace Holo.Virtual.Users.Messenger
{
    /// <summary>
    /// The friend list and friend request book of one user.
    /// </summary>
    internal class virtualMessenger
    {
        /// <summary>
        /// friendsLimit picks one of these two for the owner, and initPacket sends both of them as
        /// well.
        /// </summary>
        internal const int friendsLimitNormal = 200;
        internal const int friendsLimitClub = 600;

        // cap on how many requests the notification shows
        private const int maxRequestsShown = 200;

        private readonly int userID;
        private readonly virtualUser Owner;

        /// <summary>
        /// Guards Buddies; addBuddy and removeBuddy also read isCleared while holding it.
        /// </summary>
        private readonly object buddyLock = new object();
        private readonly Dictionary<int, virtualBuddy> Buddies = new Dictionary<int, virtualBuddy>();

        /// <summary>
        /// Clear sets this before taking the lock, so an addBuddy that gets the lock after Clear
        /// sees the flag and adds nothing.
        /// </summary>
        private volatile bool isCleared;

        internal virtualMessenger(virtualUser Owner)
        {
            // Owner is needed for the club limit and for every send, so a null owner is rejected
            // up front.
            if (Owner == null)
                throw new ArgumentNullException("Owner");

            this.Owner = Owner;
            userID = Owner.userID;

            // The cleanup runs on every construction, before the list is read.
            removeBrokenRows(userID);
            loadFriends();
        }

        internal void Clear()
        {
            // The flag is set first so no add or remove can slip in after the dictionary is
            // emptied.
            isCleared = true;

            lock (buddyLock)
            {
                Buddies.Clear();
            }
        }

        /// <summary>
        /// Builds the buddy list from the database, joined to users so links to accounts
        /// that no longer exist never appear on the client.
        /// </summary>
        private void loadFriends()
        {
            DataTable friends;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                // UNION reads links stored in either direction and drops duplicates, so for user 5
                // the rows (5,9) and (9,5) give friend 9 only once; the join drops ids with no
                // users row, and u.id <> @userid drops self-links.
                friends = dbClient.getTable("SELECT u.id,u.name,u.sex,u.consolemission,u.lastvisit FROM users u " +
                                            "INNER JOIN (SELECT friendid AS fid FROM messenger_friendships WHERE userid = @userid " +
                                            "UNION SELECT userid AS fid FROM messenger_friendships WHERE friendid = @userid) f ON f.fid = u.id " +
                                            "WHERE u.id <> @userid");
            }

            lock (buddyLock)
            {
                foreach (DataRow dRow in friends.Rows)
                {
                    try
                    {
                        virtualBuddy Buddy = virtualBuddy.fromRow(dRow);
                        // Dictionary.Add throws on a repeated key, which the catch would log as a
                        // broken row, so repeats are skipped here instead.
                        if (!Buddies.ContainsKey(Buddy.userID))
                            Buddies.Add(Buddy.userID, Buddy);
                    }
                    catch (Exception e)
                    {
                        // one broken row must NEVER cost the whole list
                        Out.WriteError("Messenger: skipped a broken friend row for user " + userID.ToString() + ": " + e.Message);
                    }
                }
            }
        }
        #region Packets

        internal int friendsLimit
        {
            // A club member gets 600, everyone else gets 200.
            get { return (Owner._clubMember ? friendsLimitClub : friendsLimitNormal); }
        }

        /// <summary>
        /// Full buddy list dump, sent with the login burst.
        /// </summary>
        internal string initPacket()
        {
            // Layout: header, the owner's limit, the normal limit, the club limit, "H", the buddy
            // count, each serialized buddy, then "HH".
            StringBuilder packet = new StringBuilder("@L");
            packet.Append(Encoding.encodeVL64(friendsLimit));
            packet.Append(Encoding.encodeVL64(friendsLimitNormal));
            packet.Append(Encoding.encodeVL64(friendsLimitClub));
            packet.Append("H");
            lock (buddyLock)
            {
                // The count is written inside the lock so it matches the number of entries
                // serialized after it.
                packet.Append(Encoding.encodeVL64(Buddies.Count));
                foreach (virtualBuddy Buddy in Buddies.Values)
                {
                    // The result is ignored because the full list is sent anyway, but refresh
                    // still stores the current status, so a later updatePacket reports only
                    // changes made after this dump.
                    Buddy.refresh();
                    packet.Append(Buddy.serialize());
                }
            }
            packet.Append("HH");
            return packet.ToString();
        }

        internal string requestsPacket()
        {
            DataTable dTable;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                // DISTINCT shows a sender once even with several stored requests; the results are
                // ordered by id and capped at maxRequestsShown rows.
                dTable = dbClient.getTable("SELECT DISTINCT u.id,u.name FROM messenger_friendrequests r " +
                                           "INNER JOIN users u ON u.id = r.userid_from " +
                                           "WHERE r.userid_to = @userid AND u.id <> @userid " +
                                           "ORDER BY u.id LIMIT " + maxRequestsShown.ToString());
            }

            StringBuilder packet = new StringBuilder();
            int amount = 0;
            foreach (DataRow dRow in dTable.Rows)
            {
                int friendID = Convert.ToInt32(dRow["id"]);
                packet.Append(Encoding.encodeVL64(friendID));
                packet.Append(virtualBuddy.clean(Convert.ToString(dRow["name"])));
                // This Append takes the int overload, so the id is written as decimal text, for
                // example 42 becomes "42", after the VL64 form written above.
                packet.Append(Convert.ToChar(2)).Append(friendID); //Friend id
                packet.Append(Convert.ToChar(2));
                amount++;
            }
            // The count is encoded twice in a row; with no requests the result is "Dz" followed by
            // two encodings of 0.
            return "Dz" + Encoding.encodeVL64(amount) + Encoding.encodeVL64(amount) + packet.ToString();
        }

        /// <summary>
        /// Builds a refresh for every buddy whose online status or figure has changed
        /// since it was last seen. Returns null when nothing has, so the caller can skip
        /// a send entirely.
        /// </summary>
        internal string updatePacket()
        {
            StringBuilder packet = new StringBuilder();
            int amount = 0;
            lock (buddyLock)
            {
                foreach (virtualBuddy Buddy in Buddies.Values)
                {
                    // refresh both detects a change and stores the new state, so each change is
                    // reported once: a second call with nothing new returns null.
                    if (Buddy.refresh())
                    {
                        packet.Append("H" + Buddy.serialize());
                        amount++;
                    }
                }
            }

            if (amount == 0)
                return null;

            // Each entry in the body carries its own "H" prefix, added in the loop above.
            return "@MH" + Encoding.encodeVL64(amount) + packet.ToString();
        }
        #endregion

        #region Buddies
        /// <summary>
        /// Adds a buddy and tells the client about it unless it was already known.
        /// </summary>
        internal void addBuddy(virtualBuddy Buddy, bool notifyClient)
        {
            // Null buddies and the owner's own id are ignored without sending anything.
            if (Buddy == null || Buddy.userID == userID)
                return;

            string packet = null;

            lock (buddyLock)
            {
                // A buddy already in the list, or a messenger that has been cleared, produces no
                // packet and no change.
                if (isCleared || Buddies.ContainsKey(Buddy.userID))
                    return;

                // Refreshing before storing means the packet shows the current status and a later
                // updatePacket does not report the same state again.
                Buddy.refresh();
                Buddies.Add(Buddy.userID, Buddy);

                if (notifyClient)
                    packet = "@MHII" + Buddy.serialize();
            }

            // The send happens outside the lock, so sendData never runs while buddyLock is held.
            if (packet != null)
                Owner.sendData(packet);
        }

        /// <summary>
        /// Removes a buddy locally and sends the remove message to the client.
        /// </summary>
        internal bool removeBuddy(int ID, bool notifyAlways)
        {
            bool onList;
            lock (buddyLock)
            {
                if (isCleared)
                    return false;

                // Remove returns false when the id is not in the list.
                onList = Buddies.Remove(ID);
            }

            // With notifyAlways the client is told to drop the id even when it was not in the
            // list.
            if (onList || notifyAlways)
                Owner.sendData("@MHIM" + Encoding.encodeVL64(ID));

            return onList;
        }

        /// <summary>
        /// Whether a friendship exists in the local cache.
        /// </summary>
        internal bool hasFriendship(int ID)
        {
            lock (buddyLock)
            {
                return Buddies.ContainsKey(ID);
            }
        }

        /// <summary>
        /// Whether the other user is a buddy and currently online on this machine.
        /// </summary>
        internal bool containsOnlineBuddy(int ID)
        {
            // A non-null result from getUser counts as online here; unlike refresh, this does not
            // check _isLoggedIn.
            return (hasFriendship(ID) && userManager.getUser(ID) != null);
        }

        internal int friendCount
        {
            get { lock (buddyLock) { return Buddies.Count; } }
        }

        internal bool isFull
        {
            // Compared against the owner's current limit, so the club status at call time decides
            // whether the list is full.
            get { return (friendCount >= friendsLimit); }
        }
        #endregion

        #region Database
        /// <summary>
        /// Drops links to accounts that no longer exist, friendships where the user
        /// stored itself and requests between users that are already friends, so the
        /// rows do not accumulate forever.
        /// </summary>
        internal static void removeBrokenRows(int userID)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                // Removes links stored from this user to itself or to ids missing from users.
                dbClient.runQuery("DELETE FROM messenger_friendships WHERE userid = @userid AND (friendid = @userid OR friendid NOT IN (SELECT id FROM users))");
                // Removes links stored towards this user from ids missing from users.
                dbClient.runQuery("DELETE FROM messenger_friendships WHERE friendid = @userid AND userid NOT IN (SELECT id FROM users)");
                // Removes incoming requests sent by the user to itself or by ids missing from
                // users.
                dbClient.runQuery("DELETE FROM messenger_friendrequests WHERE userid_to = @userid AND (userid_from = @userid OR userid_from NOT IN (SELECT id FROM users))");
                // This multi-table DELETE removes incoming requests from anyone already linked to
                // the user, whichever direction the link is stored in.
                dbClient.runQuery("DELETE r FROM messenger_friendrequests r INNER JOIN messenger_friendships f ON ((f.userid = r.userid_from AND f.friendid = r.userid_to) OR (f.userid = r.userid_to AND f.friendid = r.userid_from)) WHERE r.userid_to = @userid");
            }
        }

        internal static int countFriends(int userID)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                // Counts distinct other ids linked in either direction, matching the UNION used by
                // loadFriends.
                return dbClient.getInt("SELECT COUNT(*) FROM (SELECT friendid AS fid FROM messenger_friendships WHERE userid = @userid " +
                                       "UNION SELECT userid AS fid FROM messenger_friendships WHERE friendid = @userid) f");
            }
        }

        internal static bool friendshipExists(int userA, int userB)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("a", userA);
                dbClient.AddParamWithValue("b", userB);
                // Matches a link stored in either direction.
                return dbClient.findsResult("SELECT userid FROM messenger_friendships WHERE (userid = @a AND friendid = @b) OR (userid = @b AND friendid = @a) LIMIT 1");
            }
        }

        internal static bool requestExists(int fromID, int toID)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("from", fromID);
                dbClient.AddParamWithValue("to", toID);
                // Checks one direction only, unlike the pair check inside createRequest.
                return dbClient.findsResult("SELECT requestid FROM messenger_friendrequests WHERE userid_from = @from AND userid_to = @to LIMIT 1");
            }
        }

        /// <summary>
        /// Records a friend request unless one already exists between the pair in either
        /// direction. The duplicate check and the insert are one statement.
        /// </summary>
        internal static bool createRequest(int fromID, int toID)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("from", fromID);
                dbClient.AddParamWithValue("to", toID);
                // The aggregate SELECT always yields exactly one row, and HAVING drops that row
                // when any request exists between the pair in either direction, so nothing is
                // inserted and the method returns false. requestid is the recipient's highest id
                // plus one: with existing ids 1 and 3 the new one is 4, and with none it is 1.
                return (dbClient.runQueryCount("INSERT INTO messenger_friendrequests (userid_to,userid_from,requestid) " +
                                               "SELECT @to,@from,IFNULL(MAX(requestid),0) + 1 FROM messenger_friendrequests WHERE userid_to = @to " +
                                               "HAVING (SELECT COUNT(*) FROM messenger_friendrequests WHERE (userid_from = @from AND userid_to = @to) OR (userid_from = @to AND userid_to = @from)) = 0") > 0);
            }
        }

        internal static bool takeRequest(int fromID, int toID)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("from", fromID);
                dbClient.AddParamWithValue("to", toID);
                // Returns true only when at least one row was deleted, which tells the caller that
                // a request from this sender existed.
                return (dbClient.runQueryCount("DELETE FROM messenger_friendrequests WHERE userid_from = @from AND userid_to = @to") > 0);
            }
        }

        internal static void deleteAllRequestsTo(int toID)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("to", toID);
                // Removes every request sent to this user, whoever sent it.
                dbClient.runQuery("DELETE FROM messenger_friendrequests WHERE userid_to = @to");
            }
        }

        /// <summary>
        /// Links two users unless they are already linked, so each one sees the other in its list.
        /// </summary>
        internal static bool createFriendship(int userA, int userB)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("a", userA);
                dbClient.AddParamWithValue("b", userB);
                // A single row links both users, because the readers query both directions; NOT
                // EXISTS inserts nothing when a link exists either way, so true means a new link
                // was made.
                return (dbClient.runQueryCount("INSERT INTO messenger_friendships (userid,friendid) " +
                                               "SELECT @a,@b FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM messenger_friendships WHERE (userid = @a AND friendid = @b) OR (userid = @b AND friendid = @a))") > 0);
            }
        }

        internal static void deleteFriendship(int userA, int userB)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("a", userA);
                dbClient.AddParamWithValue("b", userB);
                // Deletes the link in both directions, including any duplicate rows.
                dbClient.runQuery("DELETE FROM messenger_friendships WHERE (userid = @a AND friendid = @b) OR (userid = @b AND friendid = @a)");
            }
        }
        #endregion
    }
}
