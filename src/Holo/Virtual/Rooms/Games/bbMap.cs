/*
 * Loads battle ball maps from the database, parses each one into per-tile walkability, height and
 * field flags plus team spawns, and caches the result by map ID for all later games. getMap is the
 * only way to get an instance: it queries games_maps and games_maps_playerspawns once per map ID
 * and passes the rows to the private constructor. A game then calls createTiles to get its own
 * tile grid. While players move, it uses inMap, isWalkable, heightAt and nextStep. nextStep is an
 * A* search over the same walkable and height arrays that the constructor fills.
 */
namespace Holo.Virtual.Rooms.Games
{
    using Ion.Storage;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Text;

    /// <summary>
    /// The map of a battle ball game: a grid of tiles, each with a walkable state
    /// and a height. The data comes from the <c>games_maps</c> table
    /// (<c>heightmap</c> describes the tiles, <c>bb_tilemap</c> the field).
    /// </summary>
    internal class bbMap
    {
        // Maps are loaded once and cached.
        private static readonly Dictionary<int, bbMap> loadedMaps = new Dictionary<int, bbMap>();
        /// <summary>
        /// Guards loadedMaps. getMap holds it for the whole lookup and database load, so two
        /// callers asking for the same uncached ID do not both build it.
        /// </summary>
        private static readonly object loadLock = new object();

        internal readonly int mapID;
        internal readonly int sizeX;
        internal readonly int sizeY;
        /// <summary>
        /// The normalised heightmap: each row is sizeX characters of digits or 'x', and each row is
        /// followed by a carriage return.
        /// </summary>
        internal readonly string Heightmap;

        /// <summary>
        /// All three grids are indexed [x, y] and sized from the heightmap; heights stays 0 on
        /// tiles that are not walkable.
        /// </summary>
        private readonly int[,] heights;
        private readonly bool[,] walkable;
        private readonly bool[,] field;

        // Spawn of each team, indexed with the team ID. Null = no spawn defined.
        private readonly int[][] spawns = new int[4][];

        private bbMap(int mapID, string heightmapData, string fieldData, DataTable spawnTable)
        {
            this.mapID = mapID;

            // sizeX comes from the first non-empty row only, so shorter rows are padded as
            // unwalkable below and longer rows are cut off.
            string[] rows = splitRows(heightmapData);
            string[] fieldRows = splitRows(fieldData);
            this.sizeY = rows.Length;
            this.sizeX = this.sizeY > 0 ? rows[0].Length : 0;

            this.heights = new int[this.sizeX, this.sizeY];
            this.walkable = new bool[this.sizeX, this.sizeY];
            this.field = new bool[this.sizeX, this.sizeY];

            StringBuilder builder = new StringBuilder();
            for (int Y = 0; Y < this.sizeY; Y++)
            {
                string row = rows[Y];
                for (int X = 0; X < this.sizeX; X++)
                {
                    // A digit is a walkable tile of that height; anything else, including padding
                    // past the row's end, becomes 'x'. For example, the row "01a" gives heights 0
                    // and 1 followed by a blocked tile, and is stored as "01x".
                    char Character = X < row.Length ? row[X] : 'x';
                    if (Character >= '0' && Character <= '9')
                    {
                        this.walkable[X, Y] = true;
                        this.heights[X, Y] = Character - '0';
                    }
                    else
                        Character = 'x';
                    builder.Append(Character);

                    // A tile belongs to the field when it is walkable and marked '1' in the tile map.
                    char FieldTile = Y < fieldRows.Length && X < fieldRows[Y].Length ? fieldRows[Y][X] : '0';
                    this.field[X, Y] = this.walkable[X, Y] && FieldTile == '1';
                }
                // Rows of Heightmap are separated by carriage returns, the same separator
                // splitRows splits on.
                builder.Append(Convert.ToChar(13));
            }

            // On map 1 these two tiles join the field whenever they are walkable, whatever the
            // tile map says.
            if (mapID == 1)
            {
                markField(24, 17);
                markField(24, 18);
            }

            this.Heightmap = builder.ToString();

            // Spawn rows with a team ID outside 0 to 3 are ignored; when a team has several rows,
            // the last one read wins.
            foreach (DataRow spawn in spawnTable.Rows)
            {
                int teamID = Convert.ToInt32(spawn["teamid"]);
                if (teamID >= 0 && teamID < this.spawns.Length)
                    this.spawns[teamID] = new int[] { Convert.ToInt32(spawn["x"]), Convert.ToInt32(spawn["y"]), Convert.ToInt32(spawn["z"]) };
            }
        }

        private void markField(int x, int y)
        {
            // Only the upper bounds are checked here, so callers pass non-negative coordinates.
            if (x < this.sizeX && y < this.sizeY && this.walkable[x, y])
                this.field[x, y] = true;
        }

        private static string[] splitRows(string Data)
        {
            // Strip the line feeds and split on the carriage returns, skipping empty rows.
            List<string> rows = new List<string>();
            // So "01\r\n\r\n0x" becomes "01\r\r0x" and yields the two rows "01" and "0x"; a line
            // feed on its own never splits a row.
            foreach (string row in Data.Replace("\n", "").Split('\r'))
            {
                if (row.Length > 0)
                    rows.Add(row);
            }
            return rows.ToArray();
        }

        internal static bbMap getMap(int mapID)
        {
            lock (loadLock)
            {
                bbMap Cached;
                // A cached map is shared by every caller, so its arrays have to stay unchanged
                // after construction.
                if (loadedMaps.TryGetValue(mapID, out Cached))
                    return Cached;

                DataRow Data;
                DataTable SpawnData;
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                {
                    dbClient.AddParamWithValue("mapid", mapID.ToString());
                    Data = dbClient.getRow("SELECT heightmap,bb_tilemap FROM games_maps WHERE type = 'bb' AND id = @mapid LIMIT 1");
                    dbClient.ClearParams();
                    dbClient.AddParamWithValue("mapid", mapID.ToString());
                    SpawnData = dbClient.getTable("SELECT teamid,x,y,z FROM games_maps_playerspawns WHERE type = 'bb' AND mapid = @mapid");
                }

                // A row whose table has no columns, or an empty heightmap, counts as a missing
                // map. Nothing is cached then, so a later call queries the database again.
                if (Data.Table.Columns.Count == 0 || Convert.ToString(Data["heightmap"]) == "")
                    return null;

                bbMap NewMap = new bbMap(mapID, Convert.ToString(Data["heightmap"]), Convert.ToString(Data["bb_tilemap"]), SpawnData);
                // Empty rows are dropped, so sizeX is 0 only when the heightmap held no rows at
                // all; such a map is rejected like a missing one.
                if (NewMap.sizeX == 0)
                    return null;

                loadedMaps[mapID] = NewMap;
                return NewMap;
            }
        }

        internal bool inMap(int x, int y)
        {
            return x >= 0 && y >= 0 && x < this.sizeX && y < this.sizeY;
        }

        internal bool isWalkable(int x, int y)
        {
            return this.inMap(x, y) && this.walkable[x, y];
        }

        internal bool isField(int x, int y)
        {
            return this.inMap(x, y) && this.field[x, y];
        }

        internal int heightAt(int x, int y)
        {
            // Outside the map the height is 0, the same value an unwalkable tile inside it holds.
            return this.inMap(x, y) ? this.heights[x, y] : 0;
        }

        /// <summary>X, Y and Z of the spawn tile of a team (0, 1, 2 or 3), or null when the map has none.</summary>
        internal int[] spawnOf(int teamID)
        {
            if (teamID < 0 || teamID >= this.spawns.Length)
                return null;
            return this.spawns[teamID];
        }

        /// <summary>A fresh set of tiles for a new game.</summary>
        internal bbTile[,] createTiles()
        {
            // Each call builds new bbTile objects, so every game gets its own tiles and colours
            // while sharing the cached map.
            bbTile[,] Tiles = new bbTile[this.sizeX, this.sizeY];
            for (int Y = 0; Y < this.sizeY; Y++)
            {
                for (int X = 0; X < this.sizeX; X++)
                {
                    bbTile Tile = new bbTile(X, Y, this.heights[X, Y]);
                    if (this.field[X, Y])
                        Tile.Colour = bbColour.Field;
                    else
                        Tile.Colour = bbColour.Untouchable;
                    Tile.State = bbTileState.Untouched;
                    Tiles[X, Y] = Tile;
                }
            }
            return Tiles;
        }

        /// <summary>
        /// The tile a player at (fromX, fromY) should step on first to get closer
        /// to (goalX, goalY). Null when the goal is unreachable or when the player
        /// is already on it.
        /// </summary>
        internal int[] nextStep(int fromX, int fromY, int goalX, int goalY, bool[,] Occupied)
        {
            // An unwalkable or off-map goal ends the search at once.
            if (!this.isWalkable(goalX, goalY))
                return null;
            if (fromX == goalX && fromY == goalY)
                return null;

            // Tiles are numbered y * sizeX + x. On a 10-wide map, (3, 2) is tile 23, and Tile %
            // sizeX and Tile / sizeX turn it back into 3 and 2.
            int tiles = this.sizeX * this.sizeY;
            int[] cost = new int[tiles];
            int[] previous = new int[tiles];
            bool[] settled = new bool[tiles];
            for (int Tile = 0; Tile < tiles; Tile++)
            {
                // int.MaxValue means not reached yet and -1 means no predecessor. If
                // previous[goalTile] is still -1 after the loop, the goal was unreachable.
                cost[Tile] = int.MaxValue;
                previous[Tile] = -1;
            }

            int fromTile = fromY * this.sizeX + fromX;
            int goalTile = goalY * this.sizeX + goalX;
            cost[fromTile] = 0;

            // A tile map of this size is small enough for a plain A* search which
            // simply looks for the lowest estimated cost each time.
            List<int> queue = new List<int>();
            queue.Add(fromTile);
            while (queue.Count > 0)
            {
                int bestIndex = 0;
                int bestEstimate = int.MaxValue;
                // A linear scan for the queued tile with the lowest cost plus estimate; ties keep
                // the earliest entry.
                for (int i = 0; i < queue.Count; i++)
                {
                    int Tile = queue[i];
                    int Estimate = cost[Tile] + estimate(Tile % this.sizeX, Tile / this.sizeX, goalX, goalY);
                    if (Estimate < bestEstimate)
                    {
                        bestEstimate = Estimate;
                        bestIndex = i;
                    }
                }

                int Current = queue[bestIndex];
                queue.RemoveAt(bestIndex);
                // Stopping as soon as the goal is taken from the queue, before expanding it,
                // leaves previous holding the chain back to the start.
                if (Current == goalTile)
                    break;
                // A tile is queued again each time its cost improves, so stale copies of an
                // already expanded tile turn up here and are skipped.
                if (settled[Current])
                    continue;
                settled[Current] = true;

                int currentX = Current % this.sizeX;
                int currentY = Current / this.sizeX;

                for (int stepX = -1; stepX <= 1; stepX++)
                {
                    for (int stepY = -1; stepY <= 1; stepY++)
                    {
                        if (stepX == 0 && stepY == 0)
                            continue;

                        int nextX = currentX + stepX;
                        int nextY = currentY + stepY;
                        if (!this.isWalkable(nextX, nextY))
                            continue;
                        int nextTile = nextY * this.sizeX + nextX;
                        if (settled[nextTile])
                            continue;

                        // The goal tile may still hold the player it has to reach.
                        if (nextTile != goalTile && Occupied != null && Occupied[nextX, nextY])
                            continue;

                        // Players only climb one level at a time.
                        if (this.heights[nextX, nextY] - this.heights[currentX, currentY] > 1)
                            continue;

                        // No diagonal moves across a blocked corner.
                        if (stepX != 0 && stepY != 0 && (!this.isWalkable(currentX + stepX, currentY) || !this.isWalkable(currentX, currentY + stepY)))
                            continue;

                        // Straight steps cost 10 and diagonal steps 14, roughly ten times 1 and
                        // the square root of 2, which keeps all costs integers.
                        int newCost = cost[Current] + ((stepX == 0 || stepY == 0) ? 10 : 14);
                        if (newCost < cost[nextTile])
                        {
                            cost[nextTile] = newCost;
                            previous[nextTile] = Current;
                            queue.Add(nextTile);
                        }
                    }
                }
            }

            if (previous[goalTile] == -1)
                return null;

            int Step = goalTile;
            // Walks back from the goal to the tile whose predecessor is the start, which is the
            // first step. When the goal is adjacent, the loop does not run and the goal itself is
            // returned.
            while (previous[Step] != fromTile)
                Step = previous[Step];
            return new int[] { Step % this.sizeX, Step / this.sizeX };
        }

        // Octile distance.
        private static int estimate(int x, int y, int goalX, int goalY)
        {
            // Ten per step plus four extra per diagonal gives the exact cost of an unobstructed
            // 10/14 path. For dx 3 and dy 1 it gives 30 + 4 = 34: two straight steps plus one
            // diagonal.
            int dx = Math.Abs(x - goalX);
            int dy = Math.Abs(y - goalY);
            return 10 * Math.Max(dx, dy) + 4 * Math.Min(dx, dy);
        }
    }
}
