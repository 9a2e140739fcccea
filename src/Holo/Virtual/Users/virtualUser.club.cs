using Holo.Source.GameConnectionSystem;

namespace Holo.Virtual.Users
{
    /// <summary>
    /// Club membership: its status, buying it and the monthly gifts.
    /// </summary>
    public partial class virtualUser
    {
        private void clubPacket(string Header, clientPacketReader Reader)
        {
        }

        private void clubLogin()
        {
        }
    }
}
