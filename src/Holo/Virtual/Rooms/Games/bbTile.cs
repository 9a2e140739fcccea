namespace Holo.Virtual.Rooms.Games
{
    using System.Collections.Generic;

    /// <summary>
    /// A single tile of a battle ball game, with its colour, state and the scores made on it.
    /// </summary>
    internal class bbTile
    {
        internal readonly int X;
        internal readonly int Y;
        internal readonly int Z;
        internal bbColour Colour;
        internal bbTileState State;
        internal bool spawnTaken;
        internal readonly List<bbScore> Scores = new List<bbScore>();

        internal bbTile(int X, int Y, int Z)
        {
            this.X = X;
            this.Y = Y;
            this.Z = Z;
        }

        /// <summary>Clears the tile. Returns false when there was nothing to clear.</summary>
        internal bool Reset()
        {
            if (this.Colour == bbColour.None || this.State == bbTileState.Untouched)
                return false;

            this.Scores.Clear();
            this.Colour = bbColour.None;
            this.State = bbTileState.Untouched;
            return true;
        }

        /// <summary>
        /// X, Y, colour and state, each VL64-encoded, in this order.
        /// </summary>
        internal string Serialize()
        {
            return Encoding.encodeVL64(this.X) + Encoding.encodeVL64(this.Y) + Encoding.encodeVL64((int)this.Colour) + Encoding.encodeVL64((int)this.State);
        }
    }
}
