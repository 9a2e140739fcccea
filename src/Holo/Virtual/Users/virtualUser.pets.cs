using Holo.Source.GameConnectionSystem;

namespace Holo.Virtual.Users
{
    /// <summary>
    /// The pets in the room the user is in.
    /// </summary>
    public partial class virtualUser
    {
        private void petPacket(string Header, clientPacketReader Reader)
        {
        }
    }
}
