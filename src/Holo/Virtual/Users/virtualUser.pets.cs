using System;
using Holo.Managers;
using Holo.Source.GameConnectionSystem;
using Holo.Virtual.Rooms.Pets;

namespace Holo.Virtual.Users
{
    /// <summary>
    /// The pets in the room the user is in.
    /// </summary>
    public partial class virtualUser
    {
        /// <summary>
        /// AM reads a pet's info (Ep), AN pokes it: it says one of its lines to the room (@X).
        /// </summary>
        private void petPacket(string Header, clientPacketReader Reader)
        {
            int roomUID = Reader.readVL64();
            virtualPet Pet = Room != null ? Room.getPet(roomUID) : null;
            if (Pet == null)
                return;

            if (Header == "AM")
                sendData("Ep" + Pet.statusInfo);
            else
                Room.sendData("@X" + Encoding.encodeVL64(roomUID) + petManager.getSaying(Pet.Type) + Convert.ToChar(2));
        }
    }
}
