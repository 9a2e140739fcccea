/*
 * Coord holds one square, coordPath hands back stacked coordinates in last-in-first-out order, and
 * gamePathfinder computes a single greedy step that changes each axis by at most one.
 */
using System.Collections;

namespace Holo.Virtual.Rooms.Pathfinding {
	public struct Coord {
		internal int X, Y;
		internal Coord(int X, int Y) {
			this.X = X;
			this.Y = Y;
		}
	}

	public class coordPath {
		internal Coord Pop() {
			// Any exception from the pop or the cast, such as on an empty stack, returns (-1, 0)
			// instead.
			try { return (Coord) Coords.Pop(); }
			catch { return new Coord(-1, 0); }
		}

		internal Stack Coords = new Stack();
	}

	/// <summary>
	/// Steps towards the goal without planning: one square per call, whichever way the goal currently lies.
	/// </summary>
	public sealed class gamePathfinder {
		public static Coord getNextStep(int X, int Y, int goalX, int goalY) {
			// Stays (-1, -1) when the current square is the goal, since no branch matches.
			Coord Result = new Coord(-1, -1);

			// Diagonal cases are tested first, so from (5,5) towards (2,7) the step is (4,6).
			if (X > goalX && Y > goalY)
				Result = new Coord(X-1, Y-1);
			else if (X < goalX && Y < goalY)
				Result = new Coord(X+1, Y+1);
			else if (X > goalX && Y < goalY)
				Result = new Coord(X-1, Y+1);
			else if (X < goalX && Y > goalY)
				Result = new Coord(X+1, Y-1);
			else if (X > goalX)
				Result = new Coord(X-1, Y);
			else if (X < goalX)
				Result = new Coord(X+1, Y);
			else if (Y < goalY)
				Result = new Coord(X, Y+1);
			else if (Y > goalY)
				Result = new Coord(X, Y-1);

			return Result;
		}
	}
}
