using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using Holo.Managers;

namespace Holo.Virtual.Rooms.Pets {
	/// <summary>
	/// One bred pet as it lives inside a room: position, rotation and statuses are kept here and the pet's status string is built from them.
	/// </summary>
	internal class virtualPet {
		internal readonly int nestID;
		/// <summary>The per-room unit identifier clients use for this pet.</summary>
		internal int roomUID;
		internal string Name;
		internal int Type;
		internal int Race;
		internal string Colour;
		internal int natureEnergy;
		internal int natureFriendship;
		internal int Born;
		internal int lastEat;
		internal int lastDrink;
		internal int lastPlay;
		internal int X;
		internal int Y;
		internal double H;
		internal byte Z1;
		internal byte Z2;
		internal int nextDecisionTick;
		internal petAction Action = petAction.None;
		internal int actionItemID;
		internal int actionEndTick;
		internal int goalX = -1;
		internal int goalY = -1;
		internal int savedX = -1;
		internal int savedY = -1;
		internal byte savedZ = 2;
		/// <summary>Active statuses, kept separately from the status string so <see cref="removeStatus"/> can drop one by key.</summary>
		private readonly Dictionary<string, string> Statuses = new Dictionary<string, string>();
		/// <summary>Tick at which a timed status expires. Statuses without an entry never time out.</summary>
		private readonly Dictionary<string, int> statusEndTicks = new Dictionary<string, int>();

		internal virtualPet(int nestID) {
			this.nestID = nestID;
		}

		/// <summary>Type, race and colour.</summary>
		internal string Figure {
			// Race is zero-padded to three digits, so Type 1, Race 7 gives "1 007 " followed by
			// the colour.
			get { return Type + " " + Race.ToString("000", CultureInfo.InvariantCulture) + " " + Colour; }
		}

		/// <summary>Whole days since the pet was born. Negative ages count as newborn.</summary>
		internal int Age {
			get {
				// Integer division truncates, so 90000 seconds since birth gives 1.
				int Age = (petManager.Timestamp - Born) / 86400;
				return (Age < 0) ? 0 : Age;
			}
		}

		internal int Hunger {
			get { return petManager.getStatus(lastEat, petManager.maxHunger); }
		}

		internal int Thirst {
			get { return petManager.getStatus(lastDrink, petManager.maxThirst); }
		}

		internal int Happiness {
			get { return petManager.getStatus(lastPlay, petManager.maxHappiness); }
		}

		/// <summary>Unit id, name, figure, location and the trailing "c:" field.</summary>
		internal string detailsString {
			get {
				return "i:" + roomUID + Convert.ToChar(13)
					+ "n:" + roomUID + Convert.ToChar(4) + Name + Convert.ToChar(13)
					+ "f:" + Figure + Convert.ToChar(13)
					+ "l:" + X + " " + Y + " " + formatHeight(H) + Convert.ToChar(13)
					+ "c:" + Convert.ToChar(13);
			}
		}

		/// <summary>Position, rotation and every active status.</summary>
		internal string statusString {
			get {
				StringBuilder Builder = new StringBuilder();
				// Example: unit 5 at 3,4, height 0.5, rotations 2 and 2, one status "sit" with
				// value "0.5" gives "5 3,4,0.5,2,2/sit 0.5/". A status with an empty value is
				// written as its key alone.
				Builder.Append(roomUID + " " + X + "," + Y + "," + formatHeight(H) + "," + Z1 + "," + Z2 + "/");
				foreach (KeyValuePair<string, string> Entry in Statuses) {
					Builder.Append(Entry.Key);
					if (Entry.Value != "") Builder.Append(" " + Entry.Value);
					Builder.Append("/");
				}
				return Builder.ToString();
			}
		}

		internal string statusInfo {
			get {
				return Encoding.encodeVL64(roomUID) + Encoding.encodeVL64(Age)
					+ Encoding.encodeVL64(Hunger) + Encoding.encodeVL64(Thirst) + Encoding.encodeVL64(Happiness)
					+ Encoding.encodeVL64(natureEnergy) + Encoding.encodeVL64(natureFriendship);
			}
		}

		/// <summary>Sets a status that lasts until it is removed.</summary>
		internal void addStatus(string Key, string Value) {
			Statuses[Key] = Value;
			// Drops any earlier timer, so a status re-added without a duration cannot expire under
			// an old deadline.
			statusEndTicks.Remove(Key);
		}

		/// <summary>Sets a status that removes itself after the given number of milliseconds.</summary>
		internal void addStatus(string Key, string Value, int Milliseconds) {
			Statuses[Key] = Value;
			// The sum may wrap past int.MaxValue (unchecked by default). removeExpiredStatuses
			// compares by difference, so a wrapped deadline still expires on time. Re-adding
			// replaces the previous deadline.
			statusEndTicks[Key] = Environment.TickCount + Milliseconds;
		}

		internal void removeStatus(string Key) {
			Statuses.Remove(Key);
			statusEndTicks.Remove(Key);
		}

		internal bool containsStatus(string Key) {
			return Statuses.ContainsKey(Key);
		}

		/// <summary>
		/// Removes every timed status that has run out. Returns whether any were removed.
		/// Comparing the tick difference against zero keeps this right across the 32-bit wrap of the millisecond counter.
		/// </summary>
		internal bool removeExpiredStatuses(int Now) {
			// Keys are collected first because removing from statusEndTicks while enumerating it
			// would throw. The list is only created when something has expired.
			List<string> Expired = null;
			foreach (KeyValuePair<string, int> Entry in statusEndTicks) {
				// Example: deadline int.MaxValue - 5, Now wrapped to int.MinValue + 4; the
				// difference is 10, so the status has expired.
				if (Now - Entry.Value < 0) continue;
				if (Expired == null) Expired = new List<string>();
				Expired.Add(Entry.Key);
			}
			if (Expired == null) return false;

			foreach (string Key in Expired) removeStatus(Key);
			return true;
		}

		/// <summary>
		/// Height in the invariant culture.
		/// </summary>
		internal static string formatHeight(double H) {
			// The invariant culture always writes '.' as the decimal separator, which keeps
			// heights from clashing with the ',' separators in statusString.
			return H.ToString(CultureInfo.InvariantCulture);
		}
	}
}
