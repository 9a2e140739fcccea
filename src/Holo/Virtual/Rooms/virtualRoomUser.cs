using System;
using Holo.Virtual.Rooms.Pets;
using Holo.Virtual.Users;

namespace Holo.Virtual.Rooms
{
    /// <summary>
    /// A user's unit in a room: where it stands, faces and walks to, and its statuses.
    /// </summary>
    public class virtualRoomUser
    {
        internal readonly int roomUID;
        internal readonly virtualUser User;
        internal readonly statusManager statusManager = new statusManager();

        internal int X;
        internal int Y;
        internal double H;
        /// <summary>Body and head rotation.</summary>
        internal byte Z1;
        internal byte Z2;
        /// <summary>-1 when not walking.</summary>
        internal int goalX = -1;
        internal int goalY = -1;
        /// <summary>A locked unit takes no walk requests.</summary>
        internal bool walkLock;

        internal virtualRoomUser(int roomUID, virtualUser User, int X, int Y, double H, byte Rotation)
        {
            this.roomUID = roomUID;
            this.User = User;
            this.X = X;
            this.Y = Y;
            this.H = H;
            this.Z1 = Rotation;
            this.Z2 = Rotation;
        }

        /// <summary>Unit ID, name, figure, location and mission, in the form of virtualPet.detailsString.</summary>
        internal string detailsString
        {
            get
            {
                return "i:" + roomUID + Convert.ToChar(13)
                    + "n:" + roomUID + Convert.ToChar(4) + User._Username + Convert.ToChar(13)
                    + "f:" + User._Figure + Convert.ToChar(13)
                    + "l:" + X + " " + Y + " " + virtualPet.formatHeight(H) + Convert.ToChar(13)
                    + "c:" + User._Mission + Convert.ToChar(13);
            }
        }

        /// <summary>Position, rotations and every status, in the form of virtualPet.statusString.</summary>
        internal string statusString
        {
            get { return roomUID + " " + X + "," + Y + "," + virtualPet.formatHeight(H) + "," + Z1 + "," + Z2 + "/" + statusManager.ToString(); }
        }
    }
}
