using Holo.Source.GameConnectionSystem;

namespace Holo.Virtual.Users
{
    /// <summary>
    /// BattleBall: the lobby, its games and the arena.
    /// </summary>
    public partial class virtualUser
    {
        private void gamePacket(string Header, clientPacketReader Reader)
        {
        }

        internal void leaveGames()
        {
        }
    }
}
