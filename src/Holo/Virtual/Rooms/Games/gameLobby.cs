using System;
using System.Collections.Generic;
using System.Text;

namespace Holo.Virtual.Rooms.Games
{
    /// <summary>
    /// The BattleBall lobby of a room: its games and the last few that finished.
    /// </summary>
    internal class gameLobby
    {
        private const int finishedKept = 5;

        // the first lobby of each room, whose games and results a room loaded again takes over
        private static readonly Dictionary<int, gameLobby> roomLobbies = new Dictionary<int, gameLobby>();

        internal readonly int roomID;
        private readonly List<Game> Games = new List<Game>();
        private readonly List<finishedGame> Finished = new List<finishedGame>();

        /// <summary>The results of a finished round.</summary>
        internal class finishedGame
        {
            internal int ID;
            internal string Name;
            internal string ownerName;
            internal int mapID;
            internal string Powerups;
            internal int[] teamScores;
            internal string[][] playerNames;
            internal int[][] playerScores;
        }

        /// <summary>
        /// Games outlive the room's unloading (their players are in the arena then), so a lobby
        /// made for a room that had one before shares that one's games and results.
        /// </summary>
        internal gameLobby(int roomID)
        {
            this.roomID = roomID;
            lock (roomLobbies)
            {
                gameLobby Earlier;
                if (roomLobbies.TryGetValue(roomID, out Earlier))
                {
                    Games = Earlier.Games;
                    Finished = Earlier.Finished;
                }
                else
                    roomLobbies.Add(roomID, this);
            }
        }

        internal void addGame(Game Game)
        {
            lock (Games)
                Games.Add(Game);
        }

        internal void removeGame(Game Game)
        {
            lock (Games)
                Games.Remove(Game);
        }

        /// <summary>
        /// Keeps the newest results first; the oldest drop off.
        /// </summary>
        internal void addFinished(finishedGame Results)
        {
            lock (Finished)
            {
                Finished.Insert(0, Results);
                if (Finished.Count > finishedKept)
                    Finished.RemoveAt(finishedKept);
            }
        }

        /// <summary>The waiting or started game with this ID, else null.</summary>
        internal Game getGame(int gameID)
        {
            lock (Games)
                return Games.Find(delegate(Game Listed) { return Listed.ID == gameID; });
        }

        /// <summary>The kept results of the round with this ID, else null.</summary>
        internal finishedGame getFinished(int gameID)
        {
            lock (Finished)
                return Finished.Find(delegate(finishedGame Results) { return Results.ID == gameID; });
        }

        /// <summary>
        /// The list: VL64 count and the waiting games, VL64 count and the started ones (each as
        /// Game.listEntry), VL64 count and the finished ones (VL64 ID, name, owner, VL64 mapID).
        /// </summary>
        internal string List()
        {
            Game[] Current;
            lock (Games)
                Current = Games.ToArray();

            StringBuilder Waiting = new StringBuilder(), Started = new StringBuilder();
            int waitingCount = 0, startedCount = 0;
            foreach (Game Listed in Current)
            {
                Game.gameState State;
                string Entry = Listed.listEntry(out State);
                if (Entry == null)
                    continue;
                if (State == Game.gameState.Waiting)
                {
                    waitingCount++;
                    Waiting.Append(Entry);
                }
                else
                {
                    startedCount++;
                    Started.Append(Entry);
                }
            }

            StringBuilder Ended = new StringBuilder();
            lock (Finished)
            {
                Ended.Append(Encoding.encodeVL64(Finished.Count));
                foreach (finishedGame Results in Finished)
                    Ended.Append(Encoding.encodeVL64(Results.ID) + Results.Name + Convert.ToChar(2) +
                                 Results.ownerName + Convert.ToChar(2) + Encoding.encodeVL64(Results.mapID));
            }

            return Encoding.encodeVL64(waitingCount) + Waiting + Encoding.encodeVL64(startedCount) + Started + Ended;
        }
    }
}
