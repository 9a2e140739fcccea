using Holo.Source.GameConnectionSystem;

namespace Holo.Virtual.Users
{
    /// <summary>
    /// The friend list: requests, friendships and updates.
    /// </summary>
    public partial class virtualUser
    {
        private void messengerPacket(string Header, clientPacketReader Reader)
        {
        }

        private void messengerLogin()
        {
        }

        private void messengerLogout()
        {
        }
    }
}
