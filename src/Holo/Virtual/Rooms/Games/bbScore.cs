namespace Holo.Virtual.Rooms.Games
{
    /// <summary>
    /// Points scored on a tile by a user of a team.
    /// </summary>
    internal struct bbScore
    {
        internal int Points;
        internal int teamID;
        internal int userID;

        internal bbScore(int Points, int teamID, int userID)
        {
            this.Points = Points;
            this.teamID = teamID;
            this.userID = userID;
        }
    }
}
