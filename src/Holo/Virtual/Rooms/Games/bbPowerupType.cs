namespace Holo.Virtual.Rooms.Games
{
    /// <summary>
    /// The numbers a client sends in a game's powerup list.
    /// </summary>
    internal enum bbPowerupType
    {
        Lightbulb = 1,
        Spring,
        Flashlight,
        Cannon,
        BoxOfPins,
        Harlequin,
        Bomb,
        Drill,
        QuestionMark
    }
}
