namespace Holo.Virtual.Rooms.Games
{
    /// <summary>
    /// What a player's ball is doing; a new player is Normal.
    /// </summary>
    internal enum bbBallState
    {
        Normal,
        Stunned,
        HighJumps,
        CleaningTiles,
        ColouringForOpponent,
        ClimbingIntoCannon,
        FlyingThroughAir,
        BallBroken
    }
}
