using Holo.Source.GameConnectionSystem;

namespace Holo.Virtual.Users
{
    /// <summary>
    /// What staff members may do.
    /// </summary>
    public partial class virtualUser
    {
        private void staffPacket(string Header, clientPacketReader Reader)
        {
        }
    }
}
