using System.Collections.Generic;
using Holo.Virtual.Rooms;
using Holo.Virtual.Users;

namespace Holo.Managers
{
    /// <summary>
    /// The loaded rooms. A room is loaded when its first user enters and unloaded when its last
    /// user leaves.
    /// </summary>
    public static class roomManager
    {
        private static readonly Dictionary<int, virtualRoom> _Rooms = new Dictionary<int, virtualRoom>();

        /// <summary>
        /// Puts the user into the room, loading it first; null when there is no such room.
        /// </summary>
        internal static virtualRoom enterRoom(int roomID, virtualUser User)
        {
            lock (_Rooms)
            {
                virtualRoom Room;
                if (!_Rooms.TryGetValue(roomID, out Room))
                {
                    Room = virtualRoom.Load(roomID);
                    if (Room == null)
                        return null;
                    _Rooms.Add(roomID, Room);
                }
                Room.addUser(User);
                return Room;
            }
        }

        /// <summary>
        /// Takes the user's unit out of its room and unloads a room that is empty then.
        /// </summary>
        internal static void leaveRoom(virtualUser User)
        {
            lock (_Rooms)
            {
                virtualRoom Room = User.Room;
                virtualRoomUser roomUser = User.roomUser;
                if (Room == null || roomUser == null)
                    return;
                if (Room.removeUser(roomUser))
                {
                    _Rooms.Remove(Room.roomID);
                    Room.Unload();
                }
            }
        }

        /// <summary>The room when it is loaded, else null.</summary>
        internal static virtualRoom getRoom(int roomID)
        {
            lock (_Rooms)
            {
                virtualRoom Room;
                _Rooms.TryGetValue(roomID, out Room);
                return Room;
            }
        }
    }
}
