using System.Collections.Generic;

namespace Holo.Virtual.Rooms.Games
{
    /// <summary>
    /// The BattleBall lobby of a room: its games and the last few that finished.
    /// </summary>
    internal class gameLobby
    {
        private const int finishedKept = 5;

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

        internal gameLobby(int roomID)
        {
            this.roomID = roomID;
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
    }
}
