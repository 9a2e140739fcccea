/*
 * Runs a two-player balancing game on a beam of trigger squares in a room. Create scans the
 * trigger map for the two start squares and the joining squares. Room events such as
 * squareReached, walkTo, jumpOff, nextGame and userLeft move swimmers onto the beam, advance the
 * queue and prepare a round once both start squares are held. A Timer then calls tick, first after
 * a preparation delay and then at a fixed interval; tick applies the letters stored by move,
 * checks falls and the time limit, and ends the round through endGame and cleanUpGame, which
 * charges tickets and keeps the players in endedPlayers until nextGame releases them. All shared
 * state is guarded by wsLock, and packets collected in outbox are sent later by flush outside that
 * lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Holo.Virtual.Users;

namespace Holo.Virtual.Rooms.Games
{
    /// <summary>
    /// Wobble Squabble server side:
    /// - The beam is made of joining tiles (ws_join), queue tiles (ws_queue) and two start
    ///   tiles (ws_start0 and ws_start1). Only swimmers can join the beam.
    /// - As soon as a swimmer stands on each start tile, a round starts after a short
    ///   preparation and lasts at most 60 seconds.
    /// - A/D shift the own balance, W and E push the other one if he is close enough, X and S
    ///   step along the beam, and 0 resets the balance once. A swimmer whose balance reaches
    ///   100 (or -100) falls into the water and loses; if both fall or time runs out, nobody wins.
    /// - Both players pay the ticket cost of a round that has been played.
    /// - Packets are queued under the lock and sent afterwards, outside the lock.
    /// </summary>
    class wobbleSquabble
    {
        #region Constructor

        readonly virtualRoom Room;
        /// <summary>
        /// Start tile coordinates: index 0 comes from ws_start0 and index 1 from ws_start1.
        /// </summary>
        readonly int[] placeX;
        readonly int[] placeY;
        /// <summary>
        /// Parallel arrays holding every ws_join square; walkTo uses them to redirect clicks on the
        /// beam.
        /// </summary>
        readonly int[] joinX;
        readonly int[] joinY;
        /// <summary>
        /// Tickets charged per played round; 0 turns off both the charge and the ticket checks.
        /// </summary>
        readonly int ticketCost;

        /// <summary>
        /// Non-null from tryStart until cleanUpGame or Stop; while set, a round is being prepared,
        /// played or ended.
        /// </summary>
        wsPlayer[] Players = null;
        /// <summary>
        /// Started stays false during the preparation delay and is set by the first tick; Ending
        /// blocks further moves once endGame or userLeft has decided the round.
        /// </summary>
        bool Started = false;
        bool Ending = false;
        /// <summary>
        /// Both hold Environment.TickCount values, so elapsed time is taken by subtraction in tick.
        /// </summary>
        int startedAt = 0;
        int endingAt = 0;
        /// <summary>
        /// Side index of the winner, 0 or 1, or -1 when nobody wins.
        /// </summary>
        int Winner = -1;
        Timer gameTimer = null;

        /// <summary>
        /// Timer callbacks run on thread-pool threads, so tick can overlap the room-event methods;
        /// every field above, outbox and Random are touched under this lock.
        /// </summary>
        readonly object wsLock = new object();
        /// <summary>
        /// System.Random is not thread-safe; it is used only inside wsLock, in tryStart and in
        /// handleMove.
        /// </summary>
        readonly Random Random = new Random();
        readonly List<outgoingPacket> outbox = new List<outgoingPacket>();

        // After a game the two players stay on the beam until the next game is prepared,
        // where the loser is thrown into the water.
        wsPlayer[] endedPlayers = null;
        /// <summary>
        /// endedPlayed records whether the round had started; only then nextGame throws the loser
        /// into the water.
        /// </summary>
        int endedWinner = -1;
        bool endedPlayed = false;

        /// <summary>
        /// Private: instances are built only by Create once both start tiles are known.
        /// </summary>
        wobbleSquabble(virtualRoom Room, int[] placeX, int[] placeY, int[] joinX, int[] joinY, int ticketCost)
        {
            this.Room = Room;
            this.placeX = placeX;
            this.placeY = placeY;
            this.joinX = joinX;
            this.joinY = joinY;
            this.ticketCost = ticketCost;
        }

        /// <summary>
        /// Tries to construct the game from the room's square trigger map: the start tiles and
        /// the joining tiles. If room model md_a lacks the start tiles, the beam is added on top
        /// of its rooftop tiles. If no start tiles are found, null is returned.
        /// </summary>
        internal static wobbleSquabble Create(virtualRoom Room, string roomModel, virtualRoom.squareTrigger[,] Triggers)
        {
            // -1 marks a start tile that has not been found.
            var placeX = new int[] { -1, -1 };
            var placeY = new int[] { -1, -1 };
            var joinX = new List<int>();
            var joinY = new List<int>();

            findSquares(Triggers, placeX, placeY, joinX, joinY);

            // The second scan runs only after addStandardBeam has written the beam triggers into
            // the map.
            if ((placeX[0] == -1 || placeX[1] == -1) && roomModel == "md_a" && addStandardBeam(Triggers))
                findSquares(Triggers, placeX, placeY, joinX, joinY);

            if (placeX[0] == -1 || placeX[1] == -1)
                return null;

            int ticketCost;
            // A missing, non-numeric or negative setting falls back to 1 ticket; 0 is kept and
            // makes rounds free.
            if (!int.TryParse(Config.getTableEntry("wobble_squabble_tickets"), out ticketCost) || ticketCost < 0)
                ticketCost = 1;

            return new wobbleSquabble(Room, placeX, placeY, joinX.ToArray(), joinY.ToArray(), ticketCost);
        }

        /// <summary>
        /// Visits every square column by column; if a start trigger occurs twice, the last one
        /// visited wins. The join lists are cleared first, so a second scan adds no duplicates.
        /// </summary>
        static void findSquares(virtualRoom.squareTrigger[,] Triggers, int[] placeX, int[] placeY, List<int> joinX, List<int> joinY)
        {
            joinX.Clear();
            joinY.Clear();

            for (int x = 0; x < Triggers.GetLength(0); x++)
            {
                for (int y = 0; y < Triggers.GetLength(1); y++)
                {
                    var Trigger = Triggers[x, y];
                    if (Trigger == null)
                        continue;

                    if (Trigger.Object == "ws_start0" || Trigger.Object == "ws_start1")
                    {
                        // Index 8 is the digit at the end of ws_start0 or ws_start1, so
                        // subtracting '0' gives side 0 or 1.
                        int Side = Trigger.Object[8] - '0';
                        placeX[Side] = x;
                        placeY[Side] = y;
                    }
                    else if (Trigger.Object == "ws_join")
                    {
                        joinX.Add(x);
                        joinY.Add(y);
                    }
                }
            }
        }

        // The beam added to md_a: trigger, square and goal square of each tile. It is only
        // added where the squares are free or hold rooftop triggers.
        static readonly string[] rooftopBeam = new string[]
        {
            "ws_join 21 19 21 18", "ws_queue 21 18 21 17", "ws_queue 21 17 21 16",
            "ws_queue 21 16 21 15", "ws_start0 21 15 21 11", "ws_join 21 7 21 8",
            "ws_queue 21 8 21 9", "ws_queue 21 9 21 10", "ws_queue 21 10 21 11",
            "ws_start1 21 11 21 15"
        };

        /// <summary>
        /// Two passes: the first checks that every tile fits the map and is free or holds a
        /// rooftop_ trigger and returns false before anything changes; only then the second pass
        /// writes all tiles. The map is therefore changed completely or not at all.
        /// </summary>
        static bool addStandardBeam(virtualRoom.squareTrigger[,] Triggers)
        {
            foreach (string Tile in rooftopBeam)
            {
                var Part = Tile.Split(' ');
                // Each entry reads object name, X, Y, goal X, goal Y; for example "ws_start0 21 15
                // 21 11" puts ws_start0 on 21,15 with goal 21,11.
                int X = int.Parse(Part[1]);
                int Y = int.Parse(Part[2]);
                // Only the upper bounds are checked; every entry in rooftopBeam is non-negative.
                if (X >= Triggers.GetLength(0) || Y >= Triggers.GetLength(1))
                    return false;
                if (Triggers[X, Y] != null && !Triggers[X, Y].Object.StartsWith("rooftop_"))
                    return false;
            }

            foreach (string Tile in rooftopBeam)
            {
                var Part = Tile.Split(' ');
                Triggers[int.Parse(Part[1]), int.Parse(Part[2])] = new virtualRoom.squareTrigger(
                    Part[0], int.Parse(Part[3]), int.Parse(Part[4]), 0, 0, false, 0);
            }
            return true;
        }

        /// <summary>
        /// True for any ws_ trigger, joining tiles included; null gives false.
        /// </summary>
        internal static bool isGameSquare(string triggerObject)
        {
            return triggerObject != null && triggerObject.StartsWith("ws_");
        }

        /// <summary>
        /// Queue and start tiles only; a user on a ws_join square counts as off the beam.
        /// </summary>
        internal static bool isBeamSquare(virtualRoom.squareTrigger Trigger)
        {
            return Trigger != null && (Trigger.Object == "ws_queue" || Trigger.Object == "ws_start0" || Trigger.Object == "ws_start1");
        }
        #endregion

        #region Packets

        /// <summary>
        /// Callers hold wsLock; a null recipient makes flush send to the whole room.
        /// </summary>
        void queueSend(virtualUser To, string Data)
        {
            var Packet = new outgoingPacket();
            Packet.To = To;
            Packet.Data = Data;
            outbox.Add(Packet);
        }

        /// <summary>
        /// Sends every packet queued since the last flush. Never called while holding the lock.
        /// </summary>
        internal void flush()
        {
            // Copying and clearing under the lock lets other threads queue new packets while these
            // are sent; those go out with the next flush.
            outgoingPacket[] Packets;
            lock (wsLock)
            {
                if (outbox.Count == 0)
                    return;
                Packets = outbox.ToArray();
                outbox.Clear();
            }

            foreach (var Packet in Packets)
            {
                // A failed send to one recipient does not stop the rest.
                try
                {
                    if (Packet.To == null)
                        Room.sendData(Packet.Data);
                    else
                        Packet.To.sendData(Packet.Data);
                }
                catch
                {
                    // The connection is gone; sending to the others goes on.
                }
            }
        }
        #endregion

        #region Room events

        /// <summary>
        /// Handles a user reaching a square with a trigger.
        /// </summary>
        internal void squareReached(virtualRoomUser roomUser, virtualRoom.squareTrigger Trigger, ICollection roomUsers)
        {
            // A joining tile places the user on the beam; a queue tile only sets his next walk
            // goal.
            if (Trigger.Object == "ws_join")
                joinQueue(roomUser, Trigger, true);
            else if (Trigger.Object == "ws_queue")
                walkOn(roomUser, Trigger);

            // Any trigger step gives the whole queue another chance to move up and may start a
            // round.
            moveQueue(roomUsers);
            tryStart(roomUsers);
        }

        /// <summary>
        /// Decides whether a walk to the given square is legal at all. A swimmer who clicks on
        /// the beam is sent to the closest joining tile instead. Returns false if the walk is
        /// refused.
        /// </summary>
        internal bool walkTo(virtualRoomUser roomUser, ref int goalX, ref int goalY)
        {
            var Target = Room.getTrigger(goalX, goalY);
            bool targetIsJoin = Target != null && Target.Object == "ws_join";
            bool targetOnBeam = onBeam(goalX, goalY);

            // The user stands on a queue or start tile.
            if (isBeamSquare(Room.getTrigger(roomUser.X, roomUser.Y)))
            {
                // A user on the beam may walk along the beam or jump off into the water.
                if (isBeamSquare(Target))
                    return true;
                // Leaving the beam is refused when the target is a joining tile or part of the
                // beam, and otherwise allowed only if Room.wobbleSquabbleJump returns true.
                if (targetIsJoin || targetOnBeam || !Room.wobbleSquabbleJump(roomUser, goalX, goalY))
                    return false;
                return true;
            }

            // Walks that touch neither a joining tile nor the beam pass unchanged.
            if (!targetIsJoin && !targetOnBeam)
                return true;

            // Users without the swim status get the help text as a BK packet and stay put.
            if (!roomUser.statusManager.containsStatus("swim"))
            {
                roomUser.User.sendData("BK" + howToPlay());
                return false;
            }

            // A click on the beam goes to the nearest joining tile by distance; on a tie the first
            // one in scan order is kept. Example: with join tiles 21,19 and 21,7 and a click on
            // 21,12, the distances are 7 and 5, so the goal becomes 21,7.
            if (!targetIsJoin)
            {
                int bestTile = -1;
                for (int i = 0; i < joinX.Length; i++)
                {
                    if (bestTile == -1 || distance(joinX[i], joinY[i], goalX, goalY) < distance(joinX[bestTile], joinY[bestTile], goalX, goalY))
                        bestTile = i;
                }

                // Without any joining tile the walk is refused.
                if (bestTile == -1)
                    return false;

                goalX = joinX[bestTile];
                goalY = joinY[bestTile];
            }

            return true;
        }

        // A square is on the beam if it holds a beam trigger or lies in a straight line
        // between the two start tiles.
        bool onBeam(int X, int Y)
        {
            // Example: with start tiles 21,15 and 21,11 the line test accepts X 21 and Y 12 to 14;
            // the start squares themselves are not in the range, but they hold beam triggers and
            // are caught above.
            if (isBeamSquare(Room.getTrigger(X, Y)))
                return true;

            if (placeX[0] == placeX[1])
                return X == placeX[0] && Y > Math.Min(placeY[0], placeY[1]) && Y < Math.Max(placeY[0], placeY[1]);
            if (placeY[0] == placeY[1])
                return Y == placeY[0] && X > Math.Min(placeX[0], placeX[1]) && X < Math.Max(placeX[0], placeX[1]);
            // With start tiles on a diagonal, only squares holding beam triggers count.
            return false;
        }

        static int distance(int X1, int Y1, int X2, int Y2)
        {
            // Manhattan distance: the sum of the X and Y differences.
            return Math.Abs(X1 - X2) + Math.Abs(Y1 - Y2);
        }

        string howToPlay()
        {
            string Text = "Wobble Squabble speel je vanuit het water: trek in het kleedhokje je zwemkleding aan, " +
                "spring in het zwembad en klik dan op de balk.";
            // The ticket sentence is added only when rounds cost something.
            if (ticketCost > 0)
                Text += " Een potje kost " + ticketCost + " ticket(s).";
            return Text;
        }

        /// <summary>
        /// Takes the ended players under the lock and clears endedPlayers, so a second call finds
        /// nothing to release and only moves the queue.
        /// </summary>
        internal void nextGame(ICollection roomUsers)
        {
            wsPlayer[] EndedPlayers;
            int EndedWinner;
            bool Played;
            lock (wsLock)
            {
                EndedPlayers = endedPlayers;
                EndedWinner = endedWinner;
                Played = endedPlayed;
                endedPlayers = null;
            }

            if (EndedPlayers != null)
            {
                for (int i = 0; i < 2; i++)
                {
                    var Player = EndedPlayers[i];
                    // Skips a player who left, or whose room UID now maps to a different room user
                    // object.
                    if (Player.Left || Room.getRoomUser(Player.roomUser.roomUID) != Player.roomUser)
                        continue;

                    // Lifts the walk lock set in tryStart.
                    Player.roomUser.walkLock = false;
                    // The balance serves as leaning: negative goes to the -1 side, zero or
                    // positive to the +1 side. With no winner (-1) in a played round, both players
                    // go into the water.
                    if (Played && i != EndedWinner)
                        throwInWater(Player.roomUser, Player.Balance);
                }

                // One At packet is sent to the room for each released game.
                lock (wsLock)
                    queueSend(null, "At");
            }

            moveQueue(roomUsers);
            tryStart(roomUsers);
        }

        bool isBusy()
        {
            // Busy from tryStart until nextGame takes endedPlayers; meanwhile nobody joins or
            // moves along the queue.
            return Players != null || endedPlayers != null;
        }
        #endregion

        #region Queue and start

        /// <summary>
        /// The ticket check happens under the lock. moveQueue passes alertWhenPoor false, so a poor
        /// user waiting on a joining tile gets no repeated messages.
        /// </summary>
        void joinQueue(virtualRoomUser roomUser, virtualRoom.squareTrigger Trigger, bool alertWhenPoor)
        {
            lock (wsLock)
            {
                if (isBusy())
                    return;
                if (ticketCost > 0 && roomUser.User._Tickets < ticketCost)
                {
                    if (alertWhenPoor)
                        queueSend(roomUser.User, "BK" + notEnoughTickets());
                    return;
                }
            }

            // If the landing square is taken, the user stays on the joining tile and a later
            // moveQueue retries.
            if (Room.unitOnSquare(Trigger.goalX, Trigger.goalY))
                return;

            // Swim is removed on entering the beam; throwInWater adds it back.
            roomUser.statusManager.removeStatus("swim");
            Room.placeUser(roomUser, Trigger.goalX, Trigger.goalY);
            // Continues at once if the landing square is a queue tile.
            walkOn(roomUser, Room.getTrigger(Trigger.goalX, Trigger.goalY));
        }

        /// <summary>
        /// Sets the walk goal to the queue tile's goal square when it is free; any other trigger is
        /// ignored.
        /// </summary>
        void walkOn(virtualRoomUser roomUser, virtualRoom.squareTrigger Trigger)
        {
            if (Trigger == null || Trigger.Object != "ws_queue")
                return;

            lock (wsLock)
            {
                if (isBusy())
                    return;
            }
            if (Room.unitOnSquare(Trigger.goalX, Trigger.goalY))
                return;

            roomUser.goalX = Trigger.goalX;
            roomUser.goalY = Trigger.goalY;
        }

        /// <summary>
        /// Only idle users count, with no walk goal (goalX -1) and no walk lock; each is moved up
        /// from a queue tile or onto the beam from a joining tile.
        /// </summary>
        void moveQueue(ICollection roomUsers)
        {
            foreach (virtualRoomUser RoomUser in roomUsers)
            {
                if (RoomUser.goalX != -1 || RoomUser.walkLock)
                    continue;

                var Trigger = Room.getTrigger(RoomUser.X, RoomUser.Y);
                if (Trigger == null)
                    continue;

                if (Trigger.Object == "ws_queue")
                    walkOn(RoomUser, Trigger);
                else if (Trigger.Object == "ws_join")
                    joinQueue(RoomUser, Trigger, false);
            }
        }

        /// <summary>
        /// A starter must stand still on the start square (goalX -1), so a user still walking along
        /// the beam does not start a round.
        /// </summary>
        void tryStart(ICollection roomUsers)
        {
            var Starters = new virtualRoomUser[2];
            foreach (virtualRoomUser RoomUser in roomUsers)
            {
                for (int i = 0; i < 2; i++)
                {
                    if (RoomUser.X == placeX[i] && RoomUser.Y == placeY[i] && RoomUser.goalX == -1)
                        Starters[i] = RoomUser;
                }
            }

            if (Starters[0] == null || Starters[1] == null)
                return;

            var NotEnough = new List<virtualRoomUser>();
            var NotEnoughLaunch = new List<int>();
            lock (wsLock)
            {
                if (isBusy())
                    return;

                // Both starters are checked before the round is set up; if either is short of
                // tickets, no round is prepared.
                for (int i = 0; i < 2; i++)
                {
                    if (ticketCost > 0 && Starters[i].User._Tickets < ticketCost)
                    {
                        queueSend(Starters[i].User, "BK" + notEnoughTickets());
                        // The one who can't pay is thrown into the water to a random side.
                        // This happens outside the lock.
                        NotEnough.Add(Starters[i]);
                        NotEnoughLaunch.Add(Random.Next(2) == 0 ? -1 : 1);
                    }
                }

                // Tickets are not taken here; cleanUpGame charges them after a played round.
                if (NotEnough.Count == 0)
                {
                    Players = new wsPlayer[2];
                    for (int i = 0; i < 2; i++)
                    {
                        Players[i] = new wsPlayer();
                        Players[i].roomUser = Starters[i];
                        // Side 0 starts at -3 and side 1 at 4, seven apart, well outside
                        // hitDistance 2.
                        Players[i].Position = i == 0 ? firstPosition : lastPosition;
                        // The walk lock keeps moveQueue and jumpOff away from the players during
                        // the round.
                        Starters[i].walkLock = true;
                    }
                    Started = false;
                    Ending = false;
                    Winner = -1;

                    queueSend(null, "As" + playerList());

                    // The first tick comes after 3000 ms and only sets Started; later ticks follow
                    // every 200 ms.
                    gameTimer = new Timer(onTimer, null, prepareMilliseconds, tickMilliseconds);
                }
            }

            // Placing users in the room is done after the lock is released, like the other room
            // calls here.
            for (int i = 0; i < NotEnough.Count; i++)
                throwInWater(NotEnough[i], NotEnoughLaunch[i]);
            // The queue moves up onto a start tile left free.
            if (NotEnough.Count > 0)
                moveQueue(roomUsers);
        }

        string notEnoughTickets()
        {
            return "Je hebt minstens " + ticketCost + " ticket(s) nodig om Wobble Squabble te spelen. Tickets koop je in de catalogus.";
        }
        #endregion

        #region Jumping off

        /// <summary>
        /// Handles a user who stands on the beam without playing and walks off it: he jumps
        /// into the water next to the beam, on the side he walks to. Returns true if the walk
        /// was turned into a jump.
        /// </summary>
        internal bool jumpOff(virtualRoomUser roomUser, int goalX, int goalY, ICollection roomUsers)
        {
            // Only a user on a queue or start tile who holds no walk lock and plays no side may
            // jump.
            if (roomUser.walkLock || !isBeamSquare(Room.getTrigger(roomUser.X, roomUser.Y)))
                return false;

            lock (wsLock)
            {
                if (sideOf(roomUser) != -1)
                    return false;
            }

            // When the start tiles share X, the beam runs along Y and sideways means the X
            // direction.
            bool beamAlongY = placeX[0] == placeX[1];

            int splashX, splashY;
            // The leaning is the goal offset across the beam. Example: a user at 21,16 walking to
            // 20,16 leans -1, so 20,16 is tried first, then 22,16.
            if (!waterSquare(roomUser, beamAlongY ? goalX - roomUser.X : goalY - roomUser.Y, out splashX, out splashY))
                return false;

            throwInWater(roomUser, splashX, splashY);
            moveQueue(roomUsers);
            tryStart(roomUsers);
            return true;
        }

        // The water square beside the beam on the side the user leans to, or on the other
        // side if that square is taken. Returns false if both are taken.
        bool waterSquare(virtualRoomUser roomUser, int Leaning, out int X, out int Y)
        {
            // Zero leaning counts as +1.
            int Direction = Leaning < 0 ? -1 : 1;
            bool beamAlongY = placeX[0] == placeX[1];
            X = roomUser.X + (beamAlongY ? Direction : 0);
            Y = roomUser.Y + (beamAlongY ? 0 : Direction);
            if (!Room.unitOnSquare(X, Y))
                return true;

            // Falls back to the mirrored square on the other side of the beam.
            X = roomUser.X - (beamAlongY ? Direction : 0);
            Y = roomUser.Y - (beamAlongY ? 0 : Direction);
            return !Room.unitOnSquare(X, Y);
        }
        #endregion

        #region Falling in

        void throwInWater(virtualRoomUser roomUser, int Leaning)
        {
            int X, Y;
            waterSquare(roomUser, Leaning, out X, out Y);
            throwInWater(roomUser, X, Y);
        }

        void throwInWater(virtualRoomUser roomUser, int X, int Y)
        {
            // Drops any carried item and gives back the swim status, so the user can walk in the
            // water and join again.
            roomUser.statusManager.dropCarrydItem();
            roomUser.statusManager.addStatus("swim", "");
            Room.placeUser(roomUser, X, Y);

            // Character 13, the carriage return that ends each status line.
            lock (wsLock)
                queueSend(null, "@b" + roomUser.statusString + Convert.ToChar(13));
        }
        #endregion

        #region Moves

        /// <summary>
        /// Accepts one character from Moves, case-sensitive, and only during a started round that
        /// is not ending. A later letter before the next tick overwrites the earlier one.
        /// </summary>
        internal void move(virtualRoomUser roomUser, string Letter)
        {
            if (Letter == null || Letter.Length != 1 || Moves.IndexOf(Letter[0]) == -1)
                return;

            lock (wsLock)
            {
                int Side = sideOf(roomUser);
                if (Side == -1 || !Started || Ending)
                    return;

                Players[Side].Move = Letter[0];
                Players[Side].Moved = true;
            }
        }
        #endregion

        #region Timer

        /// <summary>
        /// Keeps exceptions from escaping the timer callback and logs only the message.
        /// </summary>
        void onTimer(object State)
        {
            try
            {
                tick();
            }
            catch (Exception ex)
            {
                Out.WriteError("Wobble Squabble: " + ex.Message);
            }
        }

        void tick()
        {
            bool cleanUp = false;
            lock (wsLock)
            {
                if (Players == null)
                    return;

                if (Ending)
                {
                    // The game is over; it is cleaned up once the fall has been shown.
                    if (Environment.TickCount - endingAt < fallMilliseconds - tickMilliseconds)
                        return;

                    // Cleaning up waits until the lock is released, since cleanUpGame takes the
                    // lock itself and then calls the database and the room.
                    cleanUp = true;
                }
                else if (!Started)
                {
                    Started = true;
                    startedAt = Environment.TickCount;
                    queueSend(null, "Ar" + playerList());
                }
                else
                {
                    // Side 0's move is applied before side 1's in the same tick, so side 1 sees
                    // the new position or balance.
                    if (Players[0].Moved || Players[1].Moved)
                    {
                        handleMove(0);
                        handleMove(1);
                        queueSend(null, "Av" + statusLine(Players[0]) + statusLine(Players[1]));

                        for (int i = 0; i < 2; i++)
                        {
                            // Cleared so the next tick sends no Av packet unless a new letter
                            // arrives.
                            Players[i].Move = '-';
                            Players[i].Moved = false;
                            Players[i].Hit = false;
                        }
                    }

                    bool Falls0 = isFalling(Players[0]);
                    bool Falls1 = isFalling(Players[1]);
                    // The 60 s limit counts from the first tick, after preparation. Time running
                    // out or both players falling in the same tick ends the round with Ax and no
                    // winner.
                    if (Environment.TickCount - startedAt > gameMilliseconds || (Falls0 && Falls1))
                    {
                        queueSend(null, "Ax");
                        endGame(-1); // nobody wins
                    }
                    else if (Falls0)
                        endGame(1);
                    else if (Falls1)
                        endGame(0);
                }
            }

            if (cleanUp)
                cleanUpGame();
            else
                flush();
        }

        /// <summary>
        /// Example: A subtracts 35 plus 0 to 9, so three A moves from 0 reach between -105 and -132
        /// and always make the player fall. W in reach adds 13 to 22 to the other's balance; out of
        /// reach it adds 10 to 19 to the player's own. E does the same with the signs reversed.
        /// </summary>
        void handleMove(int Side)
        {
            var Player = Players[Side];
            var Other = Players[1 - Side];
            // Example: positions 0 and 2 are in reach, 0 and 3 are not.
            bool inReach = Math.Abs(Player.Position - Other.Position) <= hitDistance;

            switch (Player.Move)
            {
                case 'A':
                    Player.Balance -= balanceStep + Random.Next(missStep);
                    break;

                case 'D':
                    Player.Balance += balanceStep + Random.Next(missStep);
                    break;

                case 'W':
                    if (inReach)
                    {
                        Other.Hit = true;
                        Other.Balance += hitStep + Random.Next(missStep);
                    }
                    else
                        Player.Balance += missStep + Random.Next(missStep);
                    break;

                case 'E':
                    if (inReach)
                    {
                        Other.Hit = true;
                        Other.Balance -= hitStep + Random.Next(missStep);
                    }
                    else
                        Player.Balance -= missStep + Random.Next(missStep);
                    break;

                case 'X':
                    walk(Player, Other, -1);
                    break;

                case 'S':
                    walk(Player, Other, 1);
                    break;

                case '0':
                    // Once per round, since tryStart makes a fresh wsPlayer with Stabilised false
                    // for every round.
                    if (!Player.Stabilised)
                    {
                        Player.Stabilised = true;
                        Player.Balance = 0;
                    }
                    break;
            }
        }

        /// <summary>
        /// X steps toward -3 and S toward 4; a step outside -3..4 or onto the other player's
        /// position is ignored, so the players never pass each other.
        /// </summary>
        static void walk(wsPlayer Player, wsPlayer Other, int Step)
        {
            int NewPosition = Player.Position + Step;
            if (NewPosition < firstPosition || NewPosition > lastPosition)
                return;
            if (NewPosition == Other.Position)
                return;
            Player.Position = NewPosition;
        }

        /// <summary>
        /// Both limits are inclusive: a balance of exactly 100 or -100 falls.
        /// </summary>
        static bool isFalling(wsPlayer Player)
        {
            return Player.Balance <= -fallBalance || Player.Balance >= fallBalance;
        }

        /// <summary>
        /// Position, balance, move letter and "h" if hit, each followed by a tab (char 9), then a
        /// carriage return. Example: "-3", tab, "-40", tab, "A", tab, tab, carriage return.
        /// </summary>
        static string statusLine(wsPlayer Player)
        {
            return Player.Position + "" + Convert.ToChar(9) +
                Player.Balance + Convert.ToChar(9) +
                Player.Move + Convert.ToChar(9) +
                (Player.Hit ? "h" : "") + Convert.ToChar(9) +
                Convert.ToChar(13);
        }

        /// <summary>
        /// Two lines, side 0 then side 1, each as side, colon and room UID.
        /// </summary>
        string playerList()
        {
            return "0:" + Players[0].roomUser.roomUID + Convert.ToChar(13) +
                "1:" + Players[1].roomUser.roomUID;
        }

        /// <summary>
        /// Callers hold wsLock; returns -1 outside a round.
        /// </summary>
        int sideOf(virtualRoomUser roomUser)
        {
            if (Players == null)
                return -1;
            for (int i = 0; i < 2; i++)
            {
                if (Players[i].roomUser == roomUser)
                    return i;
            }
            return -1;
        }
        #endregion

        #region Ending

        /// <summary>
        /// Called under wsLock. The timer change replaces the periodic ticks with one callback
        /// after fallMilliseconds, which cleans up.
        /// </summary>
        void endGame(int Winner)
        {
            Ending = true;
            endingAt = Environment.TickCount;
            this.Winner = Winner;

            // Only a real winner gets Aw with the side digit; the no-winner path in tick sends Ax
            // itself.
            if (Winner != -1)
                queueSend(null, "Aw" + Winner);

            if (gameTimer != null)
                gameTimer.Change(fallMilliseconds, Timeout.Infinite);
        }

        /// <summary>
        /// Under the lock the players move into the ended fields and the round state and timer are
        /// cleared; a second call returns at the null check. Charging tickets and notifying the
        /// room happen outside the lock.
        /// </summary>
        void cleanUpGame()
        {
            wsPlayer[] Players;
            bool Played;
            lock (wsLock)
            {
                if (this.Players == null)
                    return;

                Players = this.Players;
                // A game called off before its first tick has Started false, so it charges nobody.
                Played = Started;
                endedPlayers = this.Players;
                endedWinner = Winner;
                endedPlayed = Started;

                this.Players = null;
                Started = false;
                Ending = false;
                stopTimer();
            }

            if (Played)
            {
                for (int i = 0; i < 2; i++)
                    payTicket(Players[i].roomUser.User);
            }

            Room.wobbleSquabbleNext();
        }

        /// <summary>
        /// The conditional UPDATE never takes a balance below zero; if no row changes, the user is
        /// not charged and nothing is sent. Otherwise the new balance is read back and sent to the
        /// user.
        /// </summary>
        void payTicket(virtualUser User)
        {
            if (ticketCost <= 0 || User == null)
                return;

            try
            {
                int Tickets;
                using (var dbClient = Eucalypt.dbManager.GetClient())
                {
                    dbClient.AddParamWithValue("userid", User.userID);
                    dbClient.AddParamWithValue("cost", ticketCost);
                    // The balance is checked here too, it may have changed during the round.
                    if (dbClient.runQueryCount("UPDATE users SET tickets = tickets - @cost WHERE id = @userid AND tickets >= @cost LIMIT 1") != 1)
                        return;
                    Tickets = dbClient.getInt("SELECT tickets FROM users WHERE id = @userid LIMIT 1");
                }
                User.sendTickets(Tickets);
            }
            catch (Exception ex)
            {
                Out.WriteError("Wobble Squabble ticket of user " + User.userID + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Players who leave end or call off the round; a non-player leaving from the beam only
        /// triggers the next-game handling.
        /// </summary>
        internal void userLeft(virtualRoomUser roomUser)
        {
            bool sendPackets = false;
            bool startsCleanUp = false;

            lock (wsLock)
            {
                int Side = sideOf(roomUser);
                // A player who leaves while the round is already ending changes nothing here.
                if (Side != -1 && !Ending)
                {
                    // A player left: the other one wins a started game, a game that has
                    // not started yet is called off.
                    sendPackets = true;
                    Players[Side].Left = true;
                    if (Started)
                        endGame(1 - Side);
                    else
                    {
                        Winner = -1;
                        Ending = true;
                        startsCleanUp = true;
                    }
                }
            }

            // The called-off round is cleaned up with Started false, so nobody pays and nextGame
            // throws nobody into the water.
            if (startsCleanUp)
                cleanUpGame();
            else if (sendPackets)
                flush();
            else if (isBeamSquare(Room.getTrigger(roomUser.X, roomUser.Y)))
                Room.wobbleSquabbleNext();
        }

        /// <summary>
        /// Drops the current round, the ended players and any unsent packets, and disposes the
        /// timer.
        /// </summary>
        internal void Stop()
        {
            lock (wsLock)
            {
                Players = null;
                endedPlayers = null;
                Started = false;
                Ending = false;
                outbox.Clear();
                stopTimer();
            }
        }

        /// <summary>
        /// Errors from Dispose are ignored; the field is cleared either way.
        /// </summary>
        void stopTimer()
        {
            if (gameTimer != null)
            {
                try
                {
                    gameTimer.Dispose();
                }
                catch { }
                gameTimer = null;
            }
        }
        #endregion

        #region Game variables

        /// <summary>
        /// Balance units; a player falls at plus or minus fallBalance.
        /// </summary>
        internal const int balanceStep = 35;
        internal const int hitStep = 13;
        internal const int missStep = 10;
        internal const int fallBalance = 100;
        /// <summary>
        /// Beam positions run from -3 to 4, eight places.
        /// </summary>
        internal const int firstPosition = -3;
        internal const int lastPosition = 4;
        internal const int hitDistance = 2;

        /// <summary>
        /// Static fields rather than constants; tryStart reads the first two when it creates the
        /// timer, and tick and endGame read them on every run.
        /// </summary>
        internal static int prepareMilliseconds = 3000;
        internal static int tickMilliseconds = 200;
        internal static int gameMilliseconds = 60000;
        internal static int fallMilliseconds = 1500;

        /// <summary>
        /// The letters move accepts.
        /// </summary>
        const string Moves = "ADWEXS0";

        /// <summary>
        /// One per side per round; Move holds the last letter or '-', and Left marks a player who
        /// left the room.
        /// </summary>
        class wsPlayer
        {
            internal virtualRoomUser roomUser;
            internal int Position;
            internal int Balance;
            internal char Move = '-';
            internal bool Moved;
            internal bool Hit;
            internal bool Stabilised;
            internal bool Left;
        }

        struct outgoingPacket
        {
            /// <summary>
            /// Data is sent as given.
            /// </summary>
            internal virtualUser To; // null = all in the room
            internal string Data;
        }
        #endregion
    }
}
