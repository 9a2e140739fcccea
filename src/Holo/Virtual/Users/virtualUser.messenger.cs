using Holo.Managers;
using Holo.Source.GameConnectionSystem;
using Holo.Virtual.Users.Messenger;
using Ion.Storage;

namespace Holo.Virtual.Users
{
    /// <summary>
    /// The friend list: requests, friendships and updates.
    /// </summary>
    public partial class virtualUser
    {
        internal virtualMessenger Messenger;

        private void messengerPacket(string Header, clientPacketReader Reader)
        {
            switch (Header)
            {
                case "AA": // the friend list and the requests
                    sendData(Messenger.initPacket());
                    sendData(Messenger.requestsPacket());
                    break;
                case "AB": // what changed since
                    string Update = Messenger.updatePacket();
                    if (Update != null)
                        sendData(Update);
                    break;
                case "AC":
                    requestFriend(Reader.readString());
                    break;
                case "AD":
                    acceptFriend(Reader.readVL64());
                    break;
                case "AE": // 0 declines all
                    int fromID = Reader.readVL64();
                    if (fromID == 0)
                        virtualMessenger.deleteAllRequestsTo(userID);
                    else
                        virtualMessenger.takeRequest(fromID, userID);
                    break;
                case "AF":
                    removeFriend(Reader.readVL64());
                    break;
            }
        }

        private void messengerLogin()
        {
            Messenger = new virtualMessenger(this);
            updateFriends();
        }

        private void messengerLogout()
        {
            // Null when the session was closed before its login had finished.
            if (Messenger != null)
                Messenger.Clear();
            updateFriends();
        }

        /// <summary>
        /// Sends each online friend its own update, so it sees this user come or go.
        /// </summary>
        private void updateFriends()
        {
            foreach (virtualUser User in userManager.getUsersSnapshot())
            {
                virtualMessenger friendMessenger = User.Messenger;
                if (User == this || friendMessenger == null || !friendMessenger.hasFriendship(userID))
                    continue;
                string Update = friendMessenger.updatePacket();
                if (Update != null)
                    User.sendData(Update);
            }
        }

        /// <summary>
        /// Asks the user with that name for friendship; the other user, when online, gets its
        /// requests again.
        /// </summary>
        private void requestFriend(string Name)
        {
            int friendID;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("name", Name);
                friendID = dbClient.getInt("SELECT id FROM users WHERE name = @name LIMIT 1");
            }

            if (friendID == 0)
                sendData("BKDeze gebruiker bestaat niet.");
            else if (friendID == userID)
                sendData("BKJe kunt jezelf niet als vriend toevoegen.");
            else if (virtualMessenger.friendshipExists(userID, friendID))
                sendData("BKJullie zijn al vrienden.");
            else if (Messenger.isFull)
                sendData("BKJe vriendenlijst is vol.");
            else if (virtualMessenger.createRequest(userID, friendID))
            {
                virtualUser Friend = userManager.getUser(friendID);
                if (Friend != null && Friend.Messenger != null)
                    Friend.sendData(Friend.Messenger.requestsPacket());
            }
        }

        /// <summary>
        /// Accepts the request of that user, unless the list of either is full; each side that
        /// is online gets the other on its list.
        /// </summary>
        private void acceptFriend(int friendID)
        {
            if (!virtualMessenger.takeRequest(friendID, userID))
                return;

            if (Messenger.isFull)
            {
                sendData("BKJe vriendenlijst is vol.");
                return;
            }
            virtualUser Friend = userManager.getUser(friendID);
            bool friendClub = Friend != null ? Friend._clubMember : clubManager.load(friendID).isActive(clubManager.Now());
            if (virtualMessenger.countFriends(friendID) >= (friendClub ? virtualMessenger.friendsLimitClub : virtualMessenger.friendsLimitNormal))
            {
                sendData("BKDe vriendenlijst van deze gebruiker is vol.");
                return;
            }

            virtualMessenger.createFriendship(userID, friendID);
            Messenger.addBuddy(virtualBuddy.load(friendID), true);
            if (Friend != null && Friend.Messenger != null)
                Friend.Messenger.addBuddy(virtualBuddy.load(userID), true);
        }

        /// <summary>
        /// Ends the friendship with that user on both sides.
        /// </summary>
        private void removeFriend(int friendID)
        {
            virtualMessenger.deleteFriendship(userID, friendID);
            Messenger.removeBuddy(friendID, true);
            virtualUser Friend = userManager.getUser(friendID);
            if (Friend != null && Friend.Messenger != null)
                Friend.Messenger.removeBuddy(userID, false);
        }
    }
}
