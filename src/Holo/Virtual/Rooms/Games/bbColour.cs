namespace Holo.Virtual.Rooms.Games
{
    /// <summary>
    /// The colour of a tile. The team colours are the team numbers 0 to 3 ((bbColour) team).
    /// A fresh field tile belongs to no team (Field is None), and a tile outside the field is
    /// never coloured (Untouchable is Disabled).
    /// </summary>
    internal enum bbColour
    {
        None = -1,
        Field = None,
        Disabled = -2,
        Untouchable = Disabled
    }
}
