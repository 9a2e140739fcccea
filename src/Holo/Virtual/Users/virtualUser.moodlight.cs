using Holo.Source.GameConnectionSystem;

namespace Holo.Virtual.Users
{
    /// <summary>
    /// The mood lamp of the room the user is in.
    /// </summary>
    public partial class virtualUser
    {
        private void moodlightPacket(string Header, clientPacketReader Reader)
        {
        }
    }
}
