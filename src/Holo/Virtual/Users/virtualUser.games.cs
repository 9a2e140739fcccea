using Holo.Managers;
using Holo.Source.GameConnectionSystem;
using Holo.Virtual.Rooms.Games;

namespace Holo.Virtual.Users
{
    /// <summary>
    /// BattleBall: the lobby, its games and the arena.
    /// </summary>
    public partial class virtualUser
    {
        /// <summary>
        /// The lobby packets need the user in a lobby room, the others his game. A user is in one
        /// game at a time.
        /// </summary>
        private void gamePacket(string Header, clientPacketReader Reader)
        {
            gameLobby Lobby = Room != null && roomUser != null ? Room.Lobby : null;
            gamePlayer Player = gamePlayer;
            Game Game = Player != null ? Player.Game : null;
            switch (Header)
            {
                case "CA": // the lobby's list
                    if (Lobby != null)
                        sendData("Ch" + Lobby.List());
                    break;
                case "CB": // observe a game
                    observeGame(Lobby, Reader.readVL64());
                    break;
                case "CC": // stop observing
                    stopObserving();
                    break;
                case "CD": // create a game
                    createGame(Lobby, Reader);
                    break;
                case "CE": // join a team
                    joinGame(Lobby, Reader.readVL64(), Reader.readVL64());
                    break;
                case "CF": // spectate
                    spectateGame(Lobby, Reader.readVL64());
                    break;
                case "CG": // leave the game
                    leaveGame();
                    break;
                case "CH": // kick a player
                    if (Game != null)
                        Game.Kick(this, Reader.readVL64());
                    break;
                case "CI": // start
                    if (Game != null)
                        sendCode(Game.Start(this));
                    break;
                case "CJ": // arrived in the arena
                    arriveInArena(Player);
                    break;
                case "CK": // walk
                    if (Game != null)
                        Game.walkTo(Player, Reader.readVL64(), Reader.readVL64());
                    break;
                case "CL": // use the powerup held
                    if (Game != null)
                        Game.usePowerup(Player, Reader.readVL64());
                    break;
                case "CM": // play again
                    if (Game != null)
                        Game.clickRestart(Player);
                    break;
                case "CN": case "CO": // talk, shout
                    if (Game != null)
                        Game.Chat(Player, Reader.readString(), Header == "CO");
                    break;
            }
        }

        /// <summary>
        /// Observes a game of the lobby; a finished one only answers its results.
        /// </summary>
        private void observeGame(gameLobby Lobby, int gameID)
        {
            if (Lobby == null)
                return;
            Game Game = Lobby.getGame(gameID);
            if (Game != null)
            {
                if (observingGame != Game)
                    stopObserving();
                Game.addObserver(this);
                return;
            }

            gameLobby.finishedGame Results = Lobby.getFinished(gameID);
            if (Results != null)
                sendData("Ci" + Game.finishedInfo(Results));
        }

        /// <summary>
        /// Reads name, mapID, teamAmount and the powerups and creates the game with the user in
        /// its first team. No such map answers a message.
        /// </summary>
        private void createGame(gameLobby Lobby, clientPacketReader Reader)
        {
            string Name = Reader.readString();
            int mapID = Reader.readVL64();
            int teamAmount = Reader.readVL64();
            int[] Powerups = new int[Reader.readVL64()];
            for (int i = 0; i < Powerups.Length; i++)
                Powerups[i] = Reader.readVL64();
            if (Lobby == null || gamePlayer != null)
                return;

            gamePlayer Player = new gamePlayer(this, roomUser.roomUID);
            if (Game.Create(Lobby, this, Player, Name, mapID, teamAmount, Powerups) == null)
                sendData("BKDeze kaart bestaat niet.");
            else
                gamePlayer = Player;
        }

        /// <summary>
        /// Joins a team of a lobby game, or changes team in the own game.
        /// </summary>
        private void joinGame(gameLobby Lobby, int gameID, int teamID)
        {
            Game Game = Lobby != null ? Lobby.getGame(gameID) : null;
            if (Game == null || (gamePlayer != null && gamePlayer.Game != Game))
                return;

            gamePlayer Player = gamePlayer ?? new gamePlayer(this, roomUser.roomUID);
            int Code = Game.joinTeam(Player, teamID);
            if (Code == 0)
                gamePlayer = Player;
            sendCode(Code);
        }

        private void spectateGame(gameLobby Lobby, int gameID)
        {
            Game Game = Lobby != null ? Lobby.getGame(gameID) : null;
            if (Game == null || gamePlayer != null)
                return;

            gamePlayer Player = new gamePlayer(this, roomUser.roomUID);
            if (Game.addSpectator(Player))
                gamePlayer = Player;
        }

        /// <summary>
        /// The user leaves the lobby room for the arena, staying in the game, and gets the
        /// arena: its heightmap, its full status and the seconds left of a running round.
        /// </summary>
        private void arriveInArena(gamePlayer Player)
        {
            if (Player == null || !Player.Game.Arrive(Player))
                return;

            roomManager.leaveRoom(this);
            sendData("@_" + Player.Game.Heightmap);
            sendData("Cs" + Player.Game.fullStatus());
            int secondsLeft = Player.Game.matchSecondsLeft;
            if (secondsLeft != -1)
                sendData("Cw" + Encoding.encodeVL64(secondsLeft));
        }

        private void sendCode(int Code)
        {
            if (Code != 0)
                sendData("Cl" + Encoding.encodeVL64(Code));
        }

        private void leaveGame()
        {
            gamePlayer Player = gamePlayer;
            if (Player == null)
                return;
            gamePlayer = null;
            Player.Game.Leave(Player);
        }

        /// <summary>
        /// Leaves the game the user is in and stops observing; on leaving a room and on logout.
        /// </summary>
        internal void leaveGames()
        {
            leaveGame();
            stopObserving();
        }

        private void stopObserving()
        {
            Game Observed = observingGame;
            if (Observed != null)
                Observed.removeObserver(this);
        }
    }
}
