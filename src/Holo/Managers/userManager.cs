using System.Collections.Generic;
using Holo.Virtual.Users;

namespace Holo.Managers
{
    /// <summary>
    /// The users that are logged in, by user ID.
    /// </summary>
    public static class userManager
    {
        private static readonly Dictionary<int, virtualUser> _Users = new Dictionary<int, virtualUser>();

        /// <summary>
        /// A user who logs in again replaces the session before, which is closed.
        /// </summary>
        internal static void addUser(int userID, virtualUser User)
        {
            virtualUser Previous;
            lock (_Users)
            {
                _Users.TryGetValue(userID, out Previous);
                _Users[userID] = User;
            }
            if (Previous != null && Previous != User)
                Previous.Disconnect();
        }

        /// <summary>
        /// Only removes the user when this session is the one that is listed.
        /// </summary>
        internal static void removeUser(int userID, virtualUser User)
        {
            lock (_Users)
            {
                virtualUser Listed;
                if (_Users.TryGetValue(userID, out Listed) && Listed == User)
                    _Users.Remove(userID);
            }
        }

        /// <summary>
        /// The online user, or null.
        /// </summary>
        internal static virtualUser getUser(int userID)
        {
            lock (_Users)
            {
                virtualUser User;
                _Users.TryGetValue(userID, out User);
                return User;
            }
        }

        internal static List<virtualUser> getUsersSnapshot()
        {
            lock (_Users)
                return new List<virtualUser>(_Users.Values);
        }
    }
}
