using Holo.Source.GameConnectionSystem;

namespace Holo.Virtual.Users
{
    /// <summary>
    /// Sound machines and jukeboxes in the room the user is in.
    /// </summary>
    public partial class virtualUser
    {
        private void soundMachinePacket(string Header, clientPacketReader Reader)
        {
        }
    }
}
