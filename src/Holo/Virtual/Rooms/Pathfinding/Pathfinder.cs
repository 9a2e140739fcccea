using System;

namespace Holo.Virtual.Rooms.Pathfinding {
	public class Pathfinder {
		// true cost of one orthogonal step, in units of 1/10th of a step.
		private const int STRAIGHT_COST = 10;
		// cost of one diagonal step, sqrt(2) * 10 rounded.
		private const int DIAGONAL_COST = 14;
		// the largest height difference a single step may cross.
		private const int MAX_STEP_HEIGHT = 1;

		// the eight ways out of a square: N, E, S, W first so that ties prefer them over the diagonals.
		private static readonly int[] OFFSET_X = new int[] { 0, 1, 0, -1, 1, 1, -1, -1 };
		private static readonly int[] OFFSET_Y = new int[] { -1, 0, 1, 0, -1, 1, 1, -1 };

		private virtualRoom.squareState[,] stateMap;
		private byte[,] heightMap;
		private bool[,] unitMap;
		private int sizeX, sizeY;

		[ThreadStatic] private static SearchBuffers threadBuffers;

		public Pathfinder(virtualRoom.squareState[,] stateMap, byte[,] heightMap, bool[,] unitMap) {
			this.stateMap = stateMap;
			this.heightMap = heightMap;
			this.unitMap = unitMap;

			// With a missing map both sizes stay 0, so inBounds always fails and getNext returns
			// null.
			if (stateMap == null || heightMap == null || unitMap == null) return;
			// Taking the smallest dimension keeps every lookup inside all three maps when their
			// sizes differ.
			sizeX = Math.Min(stateMap.GetLength(0), Math.Min(heightMap.GetLength(0), unitMap.GetLength(0)));
			sizeY = Math.Min(stateMap.GetLength(1), Math.Min(heightMap.GetLength(1), unitMap.GetLength(1)));
		}

		public int[] getNext(int X, int Y, int goalX, int goalY) {
			// Returns null when already on the goal, when either square is outside the map, when
			// the goal is unwalkable, or when no route exists.
			if (X == goalX && Y == goalY) return null;
			if (!inBounds(X, Y) || !inBounds(goalX, goalY)) return null;
			// an unwalkable goal aborts the search outright rather than wasting a pile of expansions finding out.
			if (!isWalkable(goalX, goalY)) return null;

			int total = sizeX * sizeY;
			SearchBuffers B = getBuffers(total);
			// Generation stamps mark which entries belong to this search, so the buffers never
			// need clearing between searches.
			int gen = B.startSearch();

			// Squares are flattened as X * sizeY + Y. With sizeY 10, square (3,4) is 34, and / and
			// % recover 3 and 4.
			int start = X * sizeY + Y;
			int goal = goalX * sizeY + goalY;

			B.open(start, gen, 0, heuristic(X, Y, goalX, goalY), -1);

			while (B.heapCount > 0) {
				int node = B.pop();
				// The goal is tested when popped, not when opened, so its cost is final by then.
				if (node == goal) return firstStep(B, start, goal, total);

				B.closed[node] = gen;
				int cx = node / sizeY;
				int cy = node % sizeY;

				for (int Direction = 0; Direction < 8; Direction++) {
					int NX = cx + OFFSET_X[Direction];
					int NY = cy + OFFSET_Y[Direction];

					if (!canStep(cx, cy, NX, NY)) continue;

					int neighbour = NX * sizeY + NY;
					// The heuristic never drops by more than one step's cost, so a closed square
					// never needs reopening.
					if (B.closed[neighbour] == gen) continue;

					int cost = B.g[node] + ((Direction < 4) ? STRAIGHT_COST : DIAGONAL_COST);

					// A stamp from another generation means the square has not been touched in
					// this search.
					if (B.stamp[neighbour] != gen) B.open(neighbour, gen, cost, heuristic(NX, NY, goalX, goalY), node);
					else if (cost < B.g[neighbour]) B.decrease(neighbour, cost, node);
				}
			}

			return null;
		}

		/// <summary>
		/// Follows the parent chain back from the goal until it meets the start square, which yields the square that must
		/// actually be stepped onto next even though several squares were examined along the way.
		/// </summary>
		private int[] firstStep(SearchBuffers B, int start, int goal, int total) {
			int node = goal;

			// Bounded by the square count, so the walk ends after at most one visit per square.
			for (int i = 0; i < total; i++) {
				int parent = B.parent[node];
				if (parent == start) return new int[] { node / sizeY, node % sizeY };
				if (parent < 0) return null;
				node = parent;
			}

			return null;
		}

		private bool inBounds(int X, int Y) {
			return X >= 0 && Y >= 0 && X < sizeX && Y < sizeY;
		}

		/// <summary>A square is walkable when no unit stands on it and it is open or a rug.</summary>
		private bool isWalkable(int X, int Y) {
			if (unitMap[X, Y]) return false;

			virtualRoom.squareState State = stateMap[X, Y];
			return State == virtualRoom.squareState.Open || State == virtualRoom.squareState.Rug;
		}

		/// <summary>Whether a step from one known-in-bounds square to another square is allowed.</summary>
		private bool canStep(int fromX, int fromY, int toX, int toY) {
			if (!inBounds(toX, toY) || !isWalkable(toX, toY)) return false;
			// Example: heights 2 and 4 differ by 2, so the step is refused. Dropping by one is
			// allowed just like climbing by one.
			if (Math.Abs(heightMap[toX, toY] - heightMap[fromX, fromY]) > MAX_STEP_HEIGHT) return false;

			// a diagonal step is refused when both squares beside it are blocked.
			if (fromX != toX && fromY != toY) {
				// A diagonal with only one side blocked is still allowed.
				if (!isWalkable(toX, fromY) && !isWalkable(fromX, toY)) return false;
			}

			return true;
		}

		/// <summary>Admissible: diagonal steps needed times the diagonal cost, plus the straight steps left over.</summary>
		private static int heuristic(int X, int Y, int goalX, int goalY) {
			int dx = Math.Abs(X - goalX);
			int dy = Math.Abs(Y - goalY);
			int min = (dx < dy) ? dx : dy;
			int max = (dx < dy) ? dy : dx;

			// Example: dx 3, dy 5 gives 10*5 + 4*3 = 62, which is 3 diagonals (42) plus 2 straight
			// steps (20).
			return STRAIGHT_COST * max + (DIAGONAL_COST - STRAIGHT_COST) * min;
		}

		private static SearchBuffers getBuffers(int size) {
			SearchBuffers B = threadBuffers;
			// Each thread keeps its own buffers, so concurrent searches never share them. Buffers
			// are replaced only when a larger map needs more room.
			if (B == null || B.capacity < size) {
				B = new SearchBuffers(size);
				threadBuffers = B;
			}
			return B;
		}

		private sealed class SearchBuffers {
			internal int capacity;
			internal int[] g, f, h, seq;
			internal int[] parent;       // index of the preceding square for every open and closed square
			internal int[] heapIndex;    // position of every square in the heap, or -1
			internal int[] stamp;        // generation in which a square's bookkeeping entries were last initialised
			internal int[] closed;       // generation in which a square was expanded
			internal int[] heap;         // min-heap of open square indices, ordered by f then h then insertion order

			internal int heapCount;
			private int generation;
			private int sequence;

			internal SearchBuffers(int size) {
				capacity = size;

				g = new int[size];
				f = new int[size];
				h = new int[size];
				seq = new int[size];
				parent = new int[size];
				heapIndex = new int[size];
				stamp = new int[size];
				closed = new int[size];
				heap = new int[size];
			}

			internal int startSearch() {
				heapCount = 0;
				sequence = 0;

				// the generation counter wraps once in roughly 2.1 billion searches; clearing then keeps stale entries from
				// identifying a new search.
				if (generation == int.MaxValue) {
					Array.Clear(stamp, 0, stamp.Length);
					Array.Clear(closed, 0, closed.Length);
					generation = 0;
				}

				// The first generation is 1, so freshly zeroed stamp and closed arrays never match
				// a live search.
				return ++generation;
			}

			internal void open(int node, int gen, int cost, int estimate, int from) {
				stamp[node] = gen;
				g[node] = cost;
				h[node] = estimate;
				f[node] = cost + estimate;
				seq[node] = sequence++;
				parent[node] = from;

				heap[heapCount] = node;
				heapIndex[node] = heapCount;
				heapCount++;

				siftUp(heapCount - 1);
			}

			internal void decrease(int node, int cost, int from) {
				g[node] = cost;
				f[node] = cost + h[node];
				parent[node] = from;

				int index = heapIndex[node];
				// Index -1 means the square was already popped; only squares still in the heap are
				// sifted.
				if (index >= 0) siftUp(index);
			}

			internal int pop() {
				int best = heap[0];
				heapCount--;
				heapIndex[best] = -1;

				if (heapCount > 0) {
					// The last entry fills the root and sinks to restore heap order.
					heap[0] = heap[heapCount];
					heapIndex[heap[0]] = 0;
					siftDown(0);
				}

				return best;
			}

			/// <summary>
			/// "strictly less" has to be total: equal f and equal h fall back to the order squares were opened in, which keeps
			/// the search - and every coordinate it hands back for two squares tying on both - deterministic.
			/// </summary>
			private bool less(int a, int b) {
				if (f[a] != f[b]) return f[a] < f[b];
				if (h[a] != h[b]) return h[a] < h[b];
				return seq[a] < seq[b];
			}

			private void siftUp(int index) {
				int moving = heap[index];

				while (index > 0) {
					int parent = (index - 1) / 2;
					int above = heap[parent];
					if (!less(moving, above)) break;

					heap[index] = above;
					heapIndex[above] = index;
					index = parent;
				}

				heap[index] = moving;
				heapIndex[moving] = index;
			}

			private void siftDown(int index) {
				int moving = heap[index];

				for (;;) {
					int child = index * 2 + 1;
					if (child >= heapCount) break;

					// the smaller of the two children moves up; a tie keeps the left child.
					int right = child + 1;
					if (right < heapCount && less(heap[right], heap[child])) child = right;

					if (!less(heap[child], moving)) break;

					heap[index] = heap[child];
					heapIndex[heap[index]] = index;
					index = child;
				}

				heap[index] = moving;
				heapIndex[moving] = index;
			}
		}
	}
}
