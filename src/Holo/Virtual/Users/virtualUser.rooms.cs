using Holo.Managers;

namespace Holo.Virtual.Users
{
    /// <summary>
    /// Entering, walking in and leaving rooms.
    /// </summary>
    public partial class virtualUser
    {
        /// <summary>
        /// Leaves the room the user is in, then enters the other one.
        /// </summary>
        private void enterRoom(int roomID)
        {
            leaveRoom();
            if (roomManager.enterRoom(roomID, this) == null)
                sendData("BKDeze kamer bestaat niet.");
        }

        internal void leaveRoom()
        {
            leaveGames();
            roomManager.leaveRoom(this);
        }

        private void walkTo(int X, int Y)
        {
            if (Room != null && roomUser != null)
                Room.walkTo(roomUser, X, Y);
        }

        private void wobbleSquabbleMove(string Letter)
        {
            if (Room != null && roomUser != null && Room.wobbleSquabble != null)
                Room.wobbleSquabble.move(roomUser, Letter);
        }

        private void lookTo(int X, int Y)
        {
            if (Room != null && roomUser != null)
                Room.lookTo(roomUser, X, Y);
        }
    }
}
