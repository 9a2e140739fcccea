namespace Holo.Virtual.Rooms.Pathfinding {
	public static class Rotation {
		public static byte Calculate(int X1, int Y1, int X2, int Y2) {
			// Direction from (X1,Y1) towards (X2,Y2). Even values 0, 2, 4, 6 mean smaller Y,
			// larger X, larger Y and smaller X, and odd values lie between them. Example: (5,5) to
			// (6,4) gives 1. The same square gives 0.
			byte Rot = 0;

			if (X1 > X2 && Y1 > Y2)
				Rot = 7;
			else if (X1 < X2 && Y1 < Y2)
				Rot = 3;
			else if (X1 > X2 && Y1 < Y2)
				Rot = 5;
			else if (X1 < X2 && Y1 > Y2)
				Rot = 1;
			else if (X1 > X2)
				Rot = 6;
			else if (X1 < X2)
				Rot = 2;
			else if (Y1 < Y2)
				Rot = 4;
			else if (Y1 > Y2)
				Rot = 0;

			return Rot;
		}

		public static byte headRotation(byte bodyRot, int X, int Y, int toX, int toY) {
			// Only body rotations 0, 2, 4 and 6 are handled. Checks run in order and the first
			// match wins, so bodyRot 2 with equal X and a larger toY gives 3. Every other
			// combination returns 10.
			if (bodyRot == 2 && X <= toX && Y < toY)
				return 3;
			if (bodyRot == 2 && X <= toX && Y > toY)
				return 1;
			if (bodyRot == 2 && X < toX && Y == toY)
				return 2;
			if (bodyRot == 4 && X > toX && Y <= toY)
				return 5;
			if (bodyRot == 4 && X < toX && Y <= toY)
				return 3;
			if (bodyRot == 4 && X == toX && Y < toY)
				return 4;
			if (bodyRot == 6 && X >= toX && Y > toY)
				return 7;
			if (bodyRot == 6 && X >= toX && Y < toY)
				return 5;
			if (bodyRot == 6 && X > toX && Y == toY)
				return 6;
			if(bodyRot == 0 && X > toX && Y >= toY)
				return 7;
			if(bodyRot == 0 && X < toX && Y >= toY)
				return 1;
			if(bodyRot == 0 && X == toX && Y > toY)
				return 0;
			else
				return 10;
		}
	}
}
