namespace Holo.Virtual.Rooms.Games
{
    using System.Collections.Generic;

    /// <summary>
    /// The eight rotations: N (0), NE (1), E (2), SE (3), S (4), SW (5), W (6), NW (7).
    /// </summary>
    internal static class bbGeometry
    {
        private static readonly int[] stepX = new int[] { 0, 1, 1, 1, 0, -1, -1, -1 };
        private static readonly int[] stepY = new int[] { -1, -1, 0, 1, 1, 1, 0, -1 };

        /// <summary>The tile one step in the direction a player is facing.</summary>
        internal static int[] inFront(int x, int y, int rotation)
        {
            // Any rotation is brought into 0 to 7, so -1 gives 7 and 9 gives 1.
            int Rotation = ((rotation % 8) + 8) % 8;
            // The result can lie outside the map, so it has to be checked before use.
            return new int[] { x + stepX[Rotation], y + stepY[Rotation] };
        }

        internal static int[] behind(int x, int y, int rotation)
        {
            // Four steps of 45 degrees is the opposite direction.
            return inFront(x, y, rotation + 4);
        }

        internal static int[] toTheRight(int x, int y, int rotation)
        {
            // Two steps clockwise, a quarter turn to the right.
            return inFront(x, y, rotation + 2);
        }

        internal static int[] toTheLeft(int x, int y, int rotation)
        {
            // Six steps clockwise is the same as two counter-clockwise.
            return inFront(x, y, rotation + 6);
        }

        /// <summary>All tiles within the given radius of a tile, the tile itself included.</summary>
        internal static List<int[]> circle(int x, int y, int radius)
        {
            List<int[]> Tiles = new List<int[]>();
            for (int offsetX = -radius; offsetX <= radius; offsetX++)
            {
                for (int offsetY = -radius; offsetY <= radius; offsetY++)
                {
                    if (offsetX * offsetX + offsetY * offsetY <= radius * radius)
                        Tiles.Add(new int[] { x + offsetX, y + offsetY });
                }
            }
            return Tiles;
        }

        /// <summary>The rotation a player needs to face the tile that lies in the given direction.</summary>
        internal static int rotationTowards(int fromX, int fromY, int toX, int toY)
        {
            return Virtual.Rooms.Pathfinding.Rotation.Calculate(fromX, fromY, toX, toY);
        }
    }
}
