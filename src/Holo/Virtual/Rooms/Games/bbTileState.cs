namespace Holo.Virtual.Rooms.Games
{
    /// <summary>
    /// Consecutive and rising: a hit moves a tile one state up, until it is sealed.
    /// </summary>
    internal enum bbTileState
    {
        Untouched,
        Touched,
        Clicked,
        Pressed,
        Sealed
    }
}
