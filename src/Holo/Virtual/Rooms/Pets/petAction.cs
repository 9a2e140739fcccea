namespace Holo.Virtual.Rooms.Pets
{
    /// <summary>
    /// What a pet is busy with.
    /// </summary>
    internal enum petAction
    {
        None,
        Eat,
        Drink,
        Play
    }
}
