/*
 * Runs one BattleBall match for a game lobby. Players join teams or spectate, the owner starts the
 * game, and a background loop rolls balls, colours tiles, spawns powerups and runs the countdowns.
 * Each round ends with scores, a rematch vote and database updates. Every method that touches
 * shared state takes gameLock, changes state, and queues packets into outbox and database work
 * into afterLock; it then calls flush after releasing the lock, so delivery and queries never run
 * while the lock is held. The loop thread runs due timers, a 500 ms step that moves balls and
 * multicasts a status packet, and a one-second tick for countdowns and powerups. Round numbers and
 * per-player counters let delayed timer jobs see when the round or the player's state has moved
 * on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Holo.Virtual.Users;

namespace Holo.Virtual.Rooms.Games
{
    internal class Game
    {
        #region Lifecycle states

        /// <summary>
        /// Waiting lasts until the owner starts the game. After that the state only alternates
        /// between Started and Ended, once per round, and nothing sets it back to Waiting.
        /// </summary>
        public enum gameState
        {
            Waiting,
            Started,
            Ended
        }

        #endregion Lifecycle states

        #region Object types, event types and timings

        /// <summary>
        /// Type codes written before each serialized object in spawn events and status packets,
        /// telling the receiver whether a ball, powerup or pin layout follows.
        /// </summary>
        private const int objectBall = 0;
        private const int objectPowerup = 1;
        private const int objectPin = 2;

        /// <summary>
        /// Codes that open each entry in the event list of a status packet, followed by that
        /// event's own fields; a move, for example, is code, object ID, x, y.
        /// </summary>
        private const int eventSpawn = 0;
        private const int eventDespawn = 1;
        private const int eventMove = 2;
        private const int eventPickup = 3;
        private const int eventActivate = 5;

        private const int stepMilliseconds = 500; // simulation step, move + colour + multicast
        /// <summary>
        /// Limits only powerups lying on the floor: a picked-up powerup leaves fieldPowerups, so a
        /// player carrying one frees a slot for a new spawn.
        /// </summary>
        private const int maxPowerupsOnField = 2;
        /// <summary>
        /// Delays handed to addTimer: stuns last five seconds, while springs, drills and harlequin
        /// takeovers last ten.
        /// </summary>
        private const int stunMilliseconds = 5000;
        private const int powerMilliseconds = 10000;

        #endregion Object types, event types and timings

        #region State information

        // lobby this game was created from
        internal readonly gameLobby Lobby;

        // the ID changes when a new round starts
        internal int ID;
        internal readonly string Name;
        internal readonly int mapID;
        internal readonly int teamAmount;
        internal readonly int ownerUserID;
        internal readonly string ownerName;
        /// <summary>
        /// Powerup type codes this game can spawn, fixed at creation; the same list is written
        /// comma-separated into instance entries and results.
        /// </summary>
        internal readonly int[] enabledPowerups;
        /// <summary>
        /// One player list per team, with the index equal to teamID. During a started round,
        /// leavers stay in their list with inGame false until restartRound prunes them, so results
        /// and despawns can still find them.
        /// </summary>
        internal readonly List<gamePlayer>[] Teams;

        // round state, read and written while holding gameLock
        private readonly bbMap Map;
        /// <summary>
        /// Per-round tile grid from Map.createTiles, indexed [x, y]. It is null until the first
        /// prepareRound, and calculateScores checks for that.
        /// </summary>
        private bbTile[,] Tiles;

        /// <summary>
        /// Source of object IDs for balls, powerups and pins alike. It is pre-incremented, so the
        /// first ID is 1, and never reset, so IDs stay distinct across rematches.
        /// </summary>
        private int objectCounter;
        /// <summary>
        /// Set by the first removeUnlocked, so later calls (for example from both a leave and a
        /// timeout) do nothing.
        /// </summary>
        private bool removed;
        /// <summary>
        /// Volatile because the loop thread reads it in its while condition without the lock.
        /// removeUnlocked clears it, and the loop also rechecks it once inside the lock.
        /// </summary>
        private volatile bool loopRunning;

        private bool Playing; // false while the pre-match countdown runs
        /// <summary>
        /// Each of these countdowns drops by one per secondTick: prepareSecondsLeft before play,
        /// secondsLeft during play and restartSecondsLeft during the score window after a round.
        /// </summary>
        private int prepareSecondsLeft;
        private int secondsLeft;
        private int restartSecondsLeft;
        /// <summary>
        /// Makes the 0 to 2 starting powerups drop on the first countdown second only, not on every
        /// second of the countdown.
        /// </summary>
        private bool initialPowerupsSpawned;
        private int Round; // rounds are identified so stale timers can be dropped, guarded by gameLock

        /// <summary>
        /// Team totals from the latest calculateScores, indexed by team; null before the first
        /// round, which results checks.
        /// </summary>
        private int[] teamPoints;

        #endregion State information

        #region Collection containers

        // packets always leave through the outbox, after the game lock is released, in queued order
        internal readonly object gameLock = new object();

        // observers and spectators are guarded by the game lock as well
        internal gameState State = gameState.Waiting;
        /// <summary>
        /// Spectators are gamePlayer members without a team (teamID -1) who get member packets;
        /// Observers are plain users who only get instance updates.
        /// </summary>
        internal readonly List<gamePlayer> Spectators = new List<gamePlayer>();
        internal readonly List<virtualUser> Observers = new List<virtualUser>();

        private readonly List<outgoingPacket> outbox = new List<outgoingPacket>();
        /// <summary>
        /// Work that must wait until the lock is released, such as the ticket and statistics
        /// queries; flush runs it after the queued packets.
        /// </summary>
        private readonly List<Action> afterLock = new List<Action>();
        /// <summary>
        /// Seeded from a fresh GUID's hash rather than the clock. It is only called while gameLock
        /// is held, as System.Random isn't thread-safe.
        /// </summary>
        private readonly Random Random = new Random(Guid.NewGuid().GetHashCode());

        // arena state
        private readonly List<bbPowerup> fieldPowerups = new List<bbPowerup>();
        private readonly List<bbPin> Pins = new List<bbPin>();

        /// <summary>
        /// Delayed jobs run by runTimers on the loop thread, each tagged with the round it belongs
        /// to; finishRound and prepareRound empty the list.
        /// </summary>
        private readonly List<timedAction> Timers = new List<timedAction>();
        /// <summary>
        /// Serialized object updates produced outside stepTick's own loop, such as ball state
        /// changes and pickups; the next status packet takes and empties them.
        /// </summary>
        private readonly List<string> queuedObjects = new List<string>();
        /// <summary>
        /// Event entries for the next status packet, kept in the order they happen; sendStatus
        /// writes them all and clears the list.
        /// </summary>
        private readonly List<string> queuedEvents = new List<string>();

        /// <summary>
        /// Both tile lists may hold the same tile several times within one step; appendTiles drops
        /// repeats when sending, and sendStatus clears both lists.
        /// </summary>
        private readonly List<bbTile> changedTiles = new List<bbTile>();
        private readonly List<bbTile> filledTiles = new List<bbTile>();

        /// <summary>
        /// A recipient and its packet text, held until flush sends it.
        /// </summary>
        private struct outgoingPacket
        {
            internal virtualUser To;
            internal string Data;
        }

        #endregion Collection containers

        #region Game-specific models

        // a powerup on the floor or carried by a player
        internal class bbPowerup
        {
            /// <summary>
            /// Drawn from objectCounter like ball and pin IDs, so a single despawn event layout can
            /// name any object.
            /// </summary>
            internal int ID;
            internal bbPowerupType Type;
            internal int X;
            internal int Y;
            internal int Z;
            internal int secondsLeft; // time left on the floor, or on the holder's back
            internal int holderID = -1; // object id of the holder while carried

            /// <summary>
            /// Complete layout used in spawn events and in the full status: ID, time left, holder,
            /// type code, then position.
            /// </summary>
            internal string fullObject()
            {
                return Encoding.encodeVL64(ID) + Encoding.encodeVL64(secondsLeft) +
                       Encoding.encodeVL64(holderID) + Encoding.encodeVL64((int) Type) +
                       Encoding.encodeVL64(X) + Encoding.encodeVL64(Y) + Encoding.encodeVL64(Z);
            }

            /// <summary>
            /// Short layout with only ID, time left and holder, sent for carried powerups on each
            /// step and right after a pickup.
            /// </summary>
            internal string updateObject()
            {
                return Encoding.encodeVL64(ID) + Encoding.encodeVL64(secondsLeft) + Encoding.encodeVL64(holderID);
            }
        }

        // thrown pins, they stun whatever steps on them
        private class bbPin
        {
            internal int ID;
            internal int X;
            internal int Y;
            internal int Z;
        }

        private class timedAction
        {
            /// <summary>
            /// Environment.TickCount value at or after which runTimers runs the job.
            /// </summary>
            internal int dueTick;
            /// <summary>
            /// Round the job was added in; runTimers skips jobs whose round has passed.
            /// </summary>
            internal int Round;
            internal Action Job;
        }

        #endregion  Game-specific models

        #region Creation

        /// <summary>
        /// Only Create calls this constructor. The ID comes from Interlocked.Increment, so games
        /// made on different threads get distinct IDs.
        /// </summary>
        private Game(gameLobby Lobby, string Name, int mapID, int teamAmount, int[] Powerups,
            virtualUser Creator, bbMap Map)
        {
            this.Lobby = Lobby;
            this.ID = Interlocked.Increment(ref lastGameID);
            this.Name = Name;
            this.mapID = mapID;
            this.teamAmount = teamAmount;
            this.ownerUserID = Creator.userID;
            this.ownerName = Creator._Username;
            this.Map = Map;

            // Example: powerups {1, 4} become {1, 4, QuestionMark}, while {1} stays {1}. An empty
            // array stays empty, and spawnPowerup then never drops anything.
            var enabled = new List<int>(Powerups);
            if (enabled.Count >= 2) // question mark only when at least two others are enabled
                enabled.Add((int) bbPowerupType.QuestionMark);
            this.enabledPowerups = enabled.ToArray();

            this.Teams = new List<gamePlayer>[teamAmount];
            for (int i = 0; i < teamAmount; i++)
                this.Teams[i] = new List<gamePlayer>();
        }

        /// <summary>
        /// Shared by all games. Each new game and each rematch takes the next value, so results
        /// stored under a finished round's ID are not reused by its rematch.
        /// </summary>
        private static int lastGameID;

        /// <summary>
        /// Builds a game for a known map with its creator alone on team 0, lists it in the lobby
        /// and sends the first instance update. Returns null when bbMap.getMap finds no map,
        /// leaving nothing registered.
        /// </summary>
        internal static Game Create(gameLobby Lobby, virtualUser Creator, gamePlayer creatorPlayer,
            string Name, int mapID, int teamAmount, int[] Powerups)
        {
            bbMap Map = bbMap.getMap(mapID);
            if (Map == null)
                return null;

            Game Game = new Game(Lobby, Name, mapID, teamAmount, Powerups, Creator, Map);
            // Linked before the lock is taken; nobody else can reach the game yet because the
            // lobby doesn't list it.
            creatorPlayer.Game = Game;
            lock (Game.gameLock)
            {
                Game.Teams[0].Add(creatorPlayer);
                creatorPlayer.teamID = 0;
                creatorPlayer.inGame = true;
                // Queued under the lock but only delivered by the flush below, after the lobby
                // lists the game.
                Game.queueInstanceUpdate();
            }

            Lobby.addGame(Game);
            Game.flush();
            return Game;
        }

        #endregion Creation

        #region Multicasting

        // packets are queued under the game lock and actually delivered by flush(),
        // which is called right after releasing the lock
        private void queueSend(virtualUser To, string Data)
        {
            // Null recipients are dropped here, so callers can pass a user without checking it
            // first.
            if (To == null)
                return;

            outgoingPacket outgoing;
            outgoing.To = To;
            outgoing.Data = Data;
            outbox.Add(outgoing);
        }

        private void queueToMembers(string Data)
        {
            // players in the waiting room and spectators
            foreach (gamePlayer Member in Members)
                queueSend(Member.User, Data);
        }

        /// <summary>
        /// Like queueToMembers, but only for members whose inArena is set, which Arrive does for
        /// those entering a started game; waiting-room members get nothing.
        /// </summary>
        private void queueToArena(string Data)
        {
            foreach (gamePlayer Member in Members)
            {
                if (Member.inArena)
                    queueSend(Member.User, Data);
            }
        }

        private void queueToObservers(string Data)
        {
            foreach (virtualUser User in Observers)
                queueSend(User, Data);
        }

        private void queueInstanceUpdate()
        {
            // current state for everyone watching the game
            string Update = "Ci" + instanceInfo();
            // The same text goes to members and observers, and it reflects State at queue time,
            // for example the finished layout once State is Ended.
            queueToMembers(Update);
            queueToObservers(Update);
        }

        // sends all queued packets in the order they were queued
        internal void flush()
        {
            outgoingPacket[] Packets;
            Action[] Callbacks;
            // Takes and empties both queues under the lock, then works outside it, so sendData and
            // database calls never run while gameLock is held. Anything another thread queues
            // after this point waits for that thread's own flush.
            lock (gameLock)
            {
                Packets = outbox.ToArray();
                outbox.Clear();
                Callbacks = afterLock.ToArray();
                afterLock.Clear();
            }

            // Packets go out in queue order. A failing send is ignored, so one broken connection
            // doesn't stop delivery to the rest.
            foreach (outgoingPacket Packet in Packets)
            {
                try
                {
                    Packet.To.sendData(Packet.Data);
                }
                catch
                {
                }
            }

            // Callbacks run after every packet of this batch. A throwing callback is logged with
            // the game ID, and the others still run.
            foreach (Action Callback in Callbacks)
            {
                try
                {
                    Callback.Invoke();
                }
                catch (Exception e)
                {
                    Out.WriteError("BattleBall game " + ID + ": " + e.Message);
                }
            }
        }

        #endregion Multicasting

        #region Players and observers

        /// <summary>
        /// Builds a new list on each call, so callers may change teams while looping over it. It
        /// holds the team players with inGame set, team by team, followed by every spectator.
        /// </summary>
        private List<gamePlayer> Members
        {
            get
            {
                List<gamePlayer> List = new List<gamePlayer>();
                foreach (List<gamePlayer> team in Teams)
                {
                    foreach (gamePlayer Player in team)
                    {
                        if (Player.inGame)
                            List.Add(Player);
                    }
                }

                List.AddRange(Spectators);
                return List;
            }
        }

        /// <summary>
        /// Team players with inGame set, without spectators, in a new list each time. Players who
        /// left a started round stay in Teams but are skipped here.
        /// </summary>
        private List<gamePlayer> activePlayers
        {
            get
            {
                List<gamePlayer> List = new List<gamePlayer>();
                foreach (List<gamePlayer> team in Teams)
                {
                    foreach (gamePlayer Player in team)
                    {
                        if (Player.inGame)
                            List.Add(Player);
                    }
                }

                return List;
            }
        }

        /// <summary>
        /// Cap used by joinTeam: one team allows 10 players, two allow 5 each, three allow 3 each,
        /// and any other count allows 2 each, so 4 teams hold 8 players.
        /// </summary>
        internal int maxPlayersPerTeam
        {
            get
            {
                switch (teamAmount)
                {
                    case 1:
                        return 10;
                    case 2:
                        return 5;
                    case 3:
                        return 3;
                    default:
                        return 2;
                }
            }
        }

        /// <summary>
        /// Comma-separated enabledPowerups with no trailing comma, so {1, 4} gives "1,4"; empty
        /// when none are enabled.
        /// </summary>
        private string powerupList
        {
            get
            {
                StringBuilder Builder = new StringBuilder();
                for (int i = 0; i < enabledPowerups.Length; i++)
                {
                    if (i > 0)
                        Builder.Append(',');
                    Builder.Append(enabledPowerups[i]);
                }

                return Builder.ToString();
            }
        }

        // the instance entry; uses finishedInfo once the match is over
        internal string instanceInfo()
        {
            // Serializes the lobby entry in one of three layouts chosen by State, opening with a
            // state marker of 0, 1 or 2. Waiting lists every team member with room UID and name,
            // plus the spectator count; Started lists only players still inGame, by name. Callers
            // hold gameLock.
            StringBuilder Info = new StringBuilder();
            if (State == gameState.Waiting)
            {
                Info.Append(Encoding.encodeVL64(0) + Encoding.encodeVL64(this.ID) + Name +
                            Convert.ToChar(2));
                Info.Append(Encoding.encodeVL64(ownerUserID) + ownerName + Convert.ToChar(2));
                Info.Append(Encoding.encodeVL64(mapID) + Encoding.encodeVL64(Spectators.Count) +
                            Encoding.encodeVL64(teamAmount));
                foreach (List<gamePlayer> team in Teams)
                {
                    Info.Append(Encoding.encodeVL64(team.Count));
                    foreach (gamePlayer Player in team)
                        Info.Append(Encoding.encodeVL64(Player.roomUID) + Player.User._Username +
                                    Convert.ToChar(2));
                }
            }
            else if (State == gameState.Started)
            {
                Info.Append(Encoding.encodeVL64(1) + Encoding.encodeVL64(ID) + Name +
                            Convert.ToChar(2));
                Info.Append(ownerName + Convert.ToChar(2) + Encoding.encodeVL64(mapID) +
                            Encoding.encodeVL64(teamAmount));
                foreach (List<gamePlayer> team in Teams)
                {
                    // Counted separately because leavers stay in the team list during a started
                    // round, so team.Count would include them.
                    int activeAmount = 0;
                    StringBuilder Names = new StringBuilder();
                    foreach (gamePlayer Player in team)
                    {
                        if (!Player.inGame)
                            continue;

                        activeAmount++;
                        Names.Append(Player.User._Username + Convert.ToChar(2));
                    }

                    Info.Append(Encoding.encodeVL64(activeAmount) + Names.ToString());
                }
            }
            else
            {
                // An ended game is described from a fresh results() record, in the same form the
                // lobby stores for finished games.
                return finishedInfo(results());
            }

            // The Waiting and Started layouts both end with the powerup list and a terminator
            // character.
            Info.Append(powerupList + Convert.ToChar(2));
            return Info.ToString();
        }

        // instance entry of a finished game
        internal static string finishedInfo(gameLobby.finishedGame Results)
        {
            // Static and built only from the record, so it needs no live Game. Each team writes
            // its player count, then name and score per player, then the team score: a team with A
            // on 20, B on 10 and 30 points writes 2, A, 20, B, 10, 30.
            StringBuilder Info = new StringBuilder(Encoding.encodeVL64(2) + Encoding.encodeVL64(Results.ID));
            Info.Append(Results.Name + Convert.ToChar(2) + Results.ownerName + Convert.ToChar(2));
            Info.Append(Encoding.encodeVL64(Results.mapID) + Encoding.encodeVL64(Results.teamScores.Length));
            for (int i = 0; i < Results.teamScores.Length; i++)
            {
                Info.Append(Encoding.encodeVL64(Results.playerNames[i].Length));
                for (int player = 0; player < Results.playerNames[i].Length; player++)
                    Info.Append(Results.playerNames[i][player] + Convert.ToChar(2) +
                                Encoding.encodeVL64(Results.playerScores[i][player]));
                Info.Append(Encoding.encodeVL64(Results.teamScores[i]));
            }

            Info.Append(Results.Powerups + Convert.ToChar(2));
            return Info.ToString();
        }

        // returns null once the game ended
        internal string listEntry(out gameState listedState)
        {
            // Returns the short list row for waiting and started games and reports the state
            // through listedState. An ended game gives null, with listedState set to Ended.
            lock (gameLock)
            {
                listedState = State;
                if (State == gameState.Waiting)
                    return Encoding.encodeVL64(ID) + Name + Convert.ToChar(2) +
                           Encoding.encodeVL64(ownerUserID) + ownerName + Convert.ToChar(2) +
                           Encoding.encodeVL64(mapID);
                if (State == gameState.Started)
                    return Encoding.encodeVL64(ID) + Name + Convert.ToChar(2) + ownerName +
                           Convert.ToChar(2) + Encoding.encodeVL64(mapID);

                return null;
            }
        }

        internal void addObserver(virtualUser User)
        {
            lock (gameLock)
            {
                // Adding the same user twice keeps one entry, but the current instance entry is
                // sent again each time.
                if (!Observers.Contains(User))
                    Observers.Add(User);

                User.observingGame = this;
                queueSend(User, "Ci" + instanceInfo()); // current state without instance refresh
            }

            flush();
        }

        /// <summary>
        /// Only a link pointing at this game is cleared, so a user already watching another game
        /// keeps that link. Nothing is queued, so no flush follows.
        /// </summary>
        internal void removeObserver(virtualUser User)
        {
            lock (gameLock)
            {
                Observers.Remove(User);
                if (User.observingGame == this)
                    User.observingGame = null;
            }
        }

        /// <summary>
        /// Moves a player into a team while the game waits. Returns 0 on success, 1 when the team
        /// is full, and 2 for a started or ended game or an out-of-range team. Joining the team the
        /// player is already in succeeds without change.
        /// </summary>
        internal int joinTeam(gamePlayer Player, int teamID)
        {
            lock (gameLock)
            {
                if (State != gameState.Waiting || teamID < 0 || teamID >= teamAmount)
                    return 2; // badRequestCodeNoJoin
                if (Player.inGame && Player.teamID == teamID)
                    return 0; // okCode
                // Checked after the same-team case, so a member of a full team who rejoins it
                // still gets 0.
                if (Teams[teamID].Count >= maxPlayersPerTeam)
                    return 1; // fullCodeNoJoin

                // A switch from another team leaves the old list first, so a player is never in
                // two teams; a spectator is taken out of Spectators instead.
                if (Player.inGame && Player.teamID != -1)
                    Teams[Player.teamID].Remove(Player);
                Spectators.Remove(Player);

                Player.isSpectator = false;
                Player.Game = this;
                Teams[teamID].Add(Player);
                Player.teamID = teamID;
                Player.inGame = true;
                // A member is never also an observer: the observer entry is dropped, along with
                // the user's link if it points here.
                Observers.Remove(Player.User);
                if (Player.User.observingGame == this)
                    Player.User.observingGame = null;

                queueInstanceUpdate();
            }

            flush();
            return 0; // okCode
        }

        /// <summary>
        /// Adds a spectator to a waiting or started game, returning false only when the game has
        /// ended. Spectators have teamID -1 and are never in a team list.
        /// </summary>
        internal bool addSpectator(gamePlayer Spectator)
        {
            lock (gameLock)
            {
                if (State == gameState.Ended)
                    return false;

                Spectator.Game = this;
                Spectator.isSpectator = true;
                Spectator.teamID = -1;
                Spectators.Add(Spectator);
                Observers.Remove(Spectator.User);
                if (Spectator.User.observingGame == this)
                    Spectator.User.observingGame = null;

                // In a started game the spectator is marked as entering and gets arena packets
                // once Arrive runs; in the waiting room everyone instead sees the new spectator
                // count.
                if (State == gameState.Started)
                {
                    Spectator.enteringGame = true; // arena state follows through the multicasts
                    queueSend(Spectator.User, "Cq" + Encoding.encodeVL64(-1)); // gameNotReadyCode
                }
                else
                {
                    queueInstanceUpdate();
                }
            }

            flush();
            return true;
        }

        /// <summary>
        /// Runs leaveUnlocked under the lock, then flush sends whatever it queued.
        /// </summary>
        internal void Leave(gamePlayer Player)
        {
            lock (gameLock)
            {
                leaveUnlocked(Player);
            }

            flush();
        }

        /// <summary>
        /// Takes a spectator or team player out of the game and always sends them the Cm packet
        /// with the game ID. In a started round, a player with an avatar stays in the team list
        /// with inGame false; otherwise the player leaves the list. Afterwards the game closes or
        /// the others get an instance update.
        /// </summary>
        private void leaveUnlocked(gamePlayer Player)
        {
            // A spectator found here skips the team branch, since spectators are never in a team
            // list.
            bool wasSpectator = Spectators.Remove(Player);
            bool wasPlayer = false;

            if (!wasSpectator && Player.teamID >= 0 && Player.teamID < teamAmount &&
                Teams[Player.teamID].Contains(Player))
            {
                wasPlayer = Player.inGame;
                if (State == gameState.Started && Player.objectID != -1)
                {
                    // the avatar which represented this player vanishes
                    if (Player.inArena)
                        queueEvent(despawnEvent(Player.objectID));
                }
                else
                {
                    Teams[Player.teamID].Remove(Player);
                }

                // A carried powerup leaves with the player, and its object is despawned for the
                // arena.
                if (Player.heldPowerup != null)
                {
                    queueEvent(despawnEvent(Player.heldPowerup.ID));
                    Player.heldPowerup = null;
                }

                Player.inGame = false;
                Player.stopWalking();
            }

            Player.inArena = false;
            Player.enteringGame = false;
            queueSend(Player.User, "Cm" + Encoding.encodeVL64(ID));

            // Someone who was in neither list, or a team entry already out of the game, only gets
            // the Cm packet; the rest of the game isn't touched.
            if (!wasSpectator && !wasPlayer)
                return;

            // Example: the owner leaving the waiting room closes it even with others on teams,
            // while the owner leaving a started round closes it only when no active player is
            // left.
            if ((State == gameState.Waiting && Player.User.userID == ownerUserID && wasPlayer) ||
                activePlayers.Count == 0)
                removeUnlocked();
            else
                queueInstanceUpdate();
        }

        /// <summary>
        /// Owner-only and only while waiting: finds the team player with that room UID (never the
        /// owner), removes them and sends the kick notice. Returns the kicked player, or null.
        /// </summary>
        internal gamePlayer Kick(virtualUser byUser, int roomUID)
        {
            gamePlayer Kicked = null;
            lock (gameLock)
            {
                if (State != gameState.Waiting || byUser.userID != ownerUserID)
                    return null;

                foreach (List<gamePlayer> team in Teams)
                {
                    foreach (gamePlayer Player in team)
                    {
                        // Every match is checked and the last one found wins; the loop doesn't
                        // stop at the first.
                        if (Player.roomUID == roomUID && Player.User.userID != ownerUserID)
                            Kicked = Player; // the owner can't kick themselves
                    }
                }

                if (Kicked == null)
                    return null;

                // leaveUnlocked queues its Cm packet first, so the kick notice follows it in the
                // same flush.
                leaveUnlocked(Kicked);
                queueSend(Kicked.User, "Cl" + Encoding.encodeVL64(6)); // youAreKickedCode
                // The user's link is cleared only when it still points at this entry.
                if (Kicked.User.gamePlayer == Kicked)
                    Kicked.User.gamePlayer = null;
            }

            flush();
            return Kicked;
        }

        private void removeUnlocked()
        {
            if (removed)
                return;

            removed = true;
            // The loop thread sees this at its next check and exits after one last flush.
            loopRunning = false;
            Lobby.removeGame(this);

            string Update = "Cm" + Encoding.encodeVL64(ID);
            // Spectators and every team entry, including those who left a started round, so all
            // their flags and user links are reset; only those still in the game get packets.
            List<gamePlayer> allPlayers = new List<gamePlayer>(Spectators);
            foreach (List<gamePlayer> team in Teams)
                allPlayers.AddRange(team);
            foreach (gamePlayer Player in allPlayers)
            {
                if (Player.inGame || Player.isSpectator)
                {
                    queueSend(Player.User, Update);
                    if (Player.inArena || Player.enteringGame)
                        queueSend(Player.User, "D^I" + Encoding.encodeVL64(Lobby.roomID));
                }

                Player.inGame = false;
                Player.inArena = false;
                Player.enteringGame = false;
                if (Player.User.gamePlayer == Player)
                    Player.User.gamePlayer = null;
            }

            queueToObservers(Update);
            // Observers get the same Cm packet and lose their link before the list is emptied.
            foreach (virtualUser User in Observers)
            {
                if (User.observingGame == this)
                    User.observingGame = null;
            }

            Observers.Clear();
            Spectators.Clear();
        }

        /// <summary>
        /// Owner-only start of a waiting game that needs players on at least two teams. Returns 8
        /// when there are fewer, -1 for anyone but the owner or any other state, and 0 on success.
        /// Success prepares the first round, marks members as entering, sends them the not-ready
        /// packet and starts the loop thread.
        /// </summary>
        internal int Start(virtualUser byUser)
        {
            lock (gameLock)
            {
                if (State != gameState.Waiting || byUser.userID != ownerUserID)
                    return -1;

                int teamsWithPlayers = 0;
                foreach (List<gamePlayer> team in Teams)
                {
                    // Example: 3 teams holding 2, 0 and 1 players count as 2 teams, enough to
                    // start; 4 players on a single team are not.
                    if (team.Count > 0)
                        teamsWithPlayers++;
                }

                if (teamsWithPlayers < 2)
                    return 8; // notEnoughPlayersCode

                State = gameState.Started;
                prepareRound();

                foreach (gamePlayer Member in Members)
                {
                    Member.enteringGame = true;
                    Member.inArena = false;
                }

                queueToMembers("Cq" + Encoding.encodeVL64(-1)); // gameNotReadyCode
                queueToObservers("Ci" + instanceInfo());

                // Set before the thread starts, so the loop's first while check passes.
                loopRunning = true;
                Thread Loop = new Thread(gameLoop);
                // A background thread doesn't keep the process alive; the loop ends on its own
                // once removeUnlocked clears loopRunning.
                Loop.IsBackground = true;
                Loop.Name = "BattleBall game";
                Loop.Start();
            }

            flush();
            return 0; // okCode
        }

        // a member who was entering the game has arrived in the arena
        internal bool Arrive(gamePlayer Member)
        {
            // Completes the move into the arena begun by Start, restartRound or addSpectator; only
            // after this do queueToArena packets reach the member. Returns false when the member
            // wasn't expected, the game was removed, or it hasn't started.
            lock (gameLock)
            {
                if (!Member.enteringGame || removed || State == gameState.Waiting)
                    return false;

                Member.enteringGame = false;
                Member.inArena = true;
                return true;
            }
        }

        #endregion Players and observers

        #region Match flow

        // every round costs each active player two tickets
        private void chargeTickets()
        {
            // Only queues the work: each delegate runs in flush after the lock is released. The
            // UPDATE subtracts two tickets only when the balance is at least two. When no row
            // changes, the user gets no balance packet and plays anyway; otherwise the new balance
            // is read back and sent.
            foreach (gamePlayer Member in activePlayers)
            {
                // Copied into a local so each delegate keeps its own user.
                virtualUser User = Member.User;
                afterLock.Add(delegate
                {
                    int Balance;
                    using (var dbClient = Eucalypt.dbManager.GetClient())
                    {
                        dbClient.AddParamWithValue("userid", User.userID);
                        if (dbClient.runQueryCount("UPDATE users SET tickets = tickets - 2 WHERE id = @userid AND tickets >= 2 LIMIT 1") != 1)
                            return;

                        Balance = dbClient.getInt("SELECT tickets FROM users WHERE id = @userid LIMIT 1");
                    }

                    User.sendTickets(Balance);
                });
            }
        }

        #endregion Match flow

        #region Game loop

        /// <summary>
        /// Loop thread body. About every 100 ms it takes the lock, runs due timers, runs a step
        /// every 500 ms and a second tick every 1000 ms, then flushes outside the lock. Exceptions
        /// are logged and the loop carries on; it ends when loopRunning is cleared, then flushes
        /// once more so the close packets leave.
        /// </summary>
        private void gameLoop()
        {
            // The first step is due 500 ms and the first second tick 1000 ms after the thread
            // starts.
            int stepTime = Environment.TickCount + stepMilliseconds;
            int secondTime = Environment.TickCount + 1000;
            while (loopRunning)
            {
                // Polling at 100 ms decides how late a timer or tick can fire; a 200 ms cannon
                // timer, for example, runs roughly 200 to 300 ms after it was set.
                Thread.Sleep(100);
                try
                {
                    lock (gameLock)
                    {
                        // removeUnlocked may have run on another thread while this one slept.
                        if (!loopRunning)
                            break;

                        int Now = Environment.TickCount;
                        runTimers(Now);

                        // Tick differences are used instead of direct comparisons, so the checks
                        // keep working when Environment.TickCount wraps from int.MaxValue to
                        // negative values.
                        if (Now - stepTime >= 0)
                        {
                            // Normally the next step is exactly 500 ms after the previous one.
                            // When the loop is more than 2 s behind (stepTime 1000, Now 4000), it
                            // restarts at Now + 500 = 4500 instead of running every missed step in
                            // a burst.
                            stepTime = Now - stepTime > 2000 ? Now + stepMilliseconds : stepTime + stepMilliseconds;
                            stepTick();
                        }

                        if (Now - secondTime >= 0)
                        {
                            // Same rule for the second tick: 600 ms late keeps the rhythm at
                            // secondTime + 1000, while more than 2 s late restarts from Now.
                            secondTime = Now - secondTime > 2000 ? Now + 1000 : secondTime + 1000;
                            secondTick();
                        }
                    }

                    flush();
                }
                catch (Exception e)
                {
                    // A thread abort isn't logged; any other exception is logged, and the loop
                    // goes on with its next pass.
                    if (!(e is ThreadAbortException))
                        Out.WriteError("BattleBall game " + ID + ": " + e.Message);
                }
            }

            try
            {
                flush();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Schedules a job Milliseconds from now for the current Round; the caller holds gameLock,
        /// and the job later runs under it on the loop thread. Example: 200 at TickCount 10000 is
        /// due at 10200 and is checked on the next 100 ms pass.
        /// </summary>
        private void addTimer(int Milliseconds, Action Job)
        {
            timedAction Timed = new timedAction();
            Timed.dueTick = Environment.TickCount + Milliseconds;
            Timed.Round = Round;
            Timed.Job = Job;
            Timers.Add(Timed);
        }

        private void runTimers(int Now)
        {
            if (Timers.Count == 0)
                return;

            List<timedAction> Due = new List<timedAction>();
            // Walking backwards lets RemoveAt run without skipping the next entry.
            for (int i = Timers.Count - 1; i >= 0; i--)
            {
                if (Now - Timers[i].dueTick >= 0)
                {
                    Due.Add(Timers[i]);
                    Timers.RemoveAt(i);
                }
            }

            Due.Reverse(); // in added order
            // All due jobs leave the list before any of them runs, so a job that adds a timer only
            // schedules it for a later pass, and skipped jobs are discarded.
            foreach (timedAction Timed in Due)
            {
                // a new round can start while a timer is running, leave those jobs alone
                if (Timed.Round == Round && State == gameState.Started)
                    Timed.Job();
            }
        }

        /// <summary>
        /// One-second work. During the countdown it drops the starting powerups and begins the
        /// match at zero. During play it lowers the clock, ages powerups, may spawn one, and ends
        /// the round. After the round it counts down the restart window.
        /// </summary>
        private void secondTick()
        {
            if (State == gameState.Started)
            {
                if (!Playing) // pre-match countdown, powerups may start falling now
                {
                    if (!initialPowerupsSpawned)
                    {
                        initialPowerupsSpawned = true;
                        int initialPowerups = Random.Next(0, 3); // 0-2
                        for (int i = 0; i < initialPowerups; i++)
                            spawnPowerup(false);
                    }

                    prepareSecondsLeft--;
                    if (prepareSecondsLeft <= 0)
                        beginMatch();
                }
                else
                {
                    secondsLeft--;
                    expirePowerups();
                    spawnPowerup(true);

                    // Example: with a game length of 180, the round ends after 180 seconds of
                    // play, or earlier on the tick where fieldIsFull finds only disabled or sealed
                    // tiles.
                    if (secondsLeft <= 0 || fieldIsFull())
                        finishRound();
                }
            }
            else if (State == gameState.Ended)
            {
                restartSecondsLeft--;
                if (restartSecondsLeft <= 0)
                    restartTimeout();
            }
        }

        #endregion Game loop

        #region Round preparation

        /// <summary>
        /// Resets everything for a round: bumps Round so leftover timers are ignored, builds fresh
        /// tiles, empties arena lists and queues, and resets team points and countdowns. It then
        /// readies each active player, places them and charges tickets. Start and restartRound call
        /// it under the lock.
        /// </summary>
        private void prepareRound()
        {
            Round++;
            Tiles = Map.createTiles();
            fieldPowerups.Clear();
            Pins.Clear();
            Timers.Clear();
            queuedObjects.Clear();
            queuedEvents.Clear();
            changedTiles.Clear();
            filledTiles.Clear();
            teamPoints = new int[teamAmount];

            Playing = false;
            initialPowerupsSpawned = false;
            // Config values below 1 are raised to 1, so the countdown and the round each last at
            // least one tick.
            prepareSecondsLeft = Math.Max(1, Config.Game_Countdown_Seconds);
            secondsLeft = Math.Max(1, Config.Game_BattleBall_gameLength_Seconds);

            foreach (gamePlayer Player in activePlayers)
            {
                Player.Score = 0;
                Player.ballState = bbBallState.Normal;
                Player.colouringFor = null;
                Player.heldPowerup = null;
                // No one walks during the countdown; beginMatch allows it for balls in Normal
                // state.
                Player.walkingAllowed = false;
                Player.clickedRestart = false;
                Player.stopWalking();

                if (Player.objectID == -1) // new avatars for a rematch
                    Player.objectID = ++objectCounter;
            }

            // Placed after the fresh tiles exist, because spawn squares are coloured on them.
            assignStartSquares();
            chargeTickets();
        }

        // team spawns where the map has them, free squares otherwise
        private void assignStartSquares()
        {
            for (int team = 0; team < teamAmount; team++)
            {
                // A spawn is read as x, y and rotation; null means the map has none for this team.
                int[] Spawn = Map.spawnOf(team);
                foreach (gamePlayer Player in Teams[team])
                {
                    if (!Player.inGame)
                        continue;

                    // Fallbacks in order: a square in line with the team spawn, then the first
                    // free square in row order, then (0, 0), shared by everyone left over.
                    int[] Square = Spawn != null
                        ? findStartSquare(Spawn[0], Spawn[1], Spawn[2])
                        : null;
                    if (Square == null)
                        Square = anyFreeSquare();
                    if (Square == null)
                        Square = new int[] {0, 0}; // more players than free squares

                    Player.X = Square[0];
                    Player.Y = Square[1];
                    Player.Z = Map.heightAt(Player.X, Player.Y);
                    // Teams without a map spawn face rotation 2.
                    Player.Rotation = Spawn != null ? Spawn[2] : 2;

                    bbTile SpawnTile = tileAt(Player.X, Player.Y);
                    if (SpawnTile != null)
                    {
                        // Marked so that later players of any team search elsewhere.
                        SpawnTile.spawnTaken = true;
                        if (SpawnTile.Colour != bbColour.Disabled)
                        {
                            SpawnTile.Colour = (bbColour) team;
                            // Map 5 starts spawn tiles as Touched and other maps as Clicked, the
                            // same states hitTile gives a new colour on an unboosted step.
                            SpawnTile.State = mapID == 5 ? bbTileState.Touched : bbTileState.Clicked;
                        }
                    }
                }
            }
        }

        // the marked square if free, otherwise the closest free squares
        // in a line through it
        private int[] findStartSquare(int spawnX, int spawnY, int Rotation)
        {
            // Rotations 0 and 4 search along x, any other rotation along y. The spawn is tried
            // first, then each distance on the minus side, then the plus side: spawn (5, 3) with
            // rotation 2 tries (5, 3), (5, 2), (5, 4), (5, 1), (5, 5). Returns null when nothing
            // is free up to the longer map side.
            bool sideways = Rotation == 0 || Rotation == 4;
            int longest = Math.Max(Map.sizeX, Map.sizeY);
            for (int distance = 0; distance < longest; distance++)
            {
                for (int direction = -1; direction <= 1; direction += 2)
                {
                    int x = sideways ? spawnX + distance * direction : spawnX;
                    int y = sideways ? spawnY : spawnY + distance * direction;
                    if (isFreeStartSquare(x, y))
                        return new int[] {x, y};
                    if (distance == 0)
                        break; // the spawn itself is not free
                }
            }

            return null;
        }

        private bool isFreeStartSquare(int x, int y)
        {
            bbTile Tile = tileAt(x, y);
            // Free means inside the grid, walkable and not yet given to another player this round.
            return Tile != null && Map.isWalkable(x, y) && !Tile.spawnTaken;
        }

        private int[] anyFreeSquare()
        {
            // Scans row by row from (0, 0), so the free square with the lowest y, then the lowest
            // x, wins.
            for (int y = 0; y < Map.sizeY; y++)
            {
                for (int x = 0; x < Map.sizeX; x++)
                {
                    if (isFreeStartSquare(x, y))
                        return new int[] {x, y};
                }
            }

            return null;
        }

        #endregion Round preparation

        #region The match

        /// <summary>
        /// Ends the countdown, after which secondTick runs the clock and walkTo accepts goals.
        /// Balls stunned during the countdown stay frozen until their own stun timer restores
        /// walking from Playing.
        /// </summary>
        private void beginMatch()
        {
            Playing = true;
            foreach (gamePlayer Player in activePlayers)
            {
                if (Player.ballState == bbBallState.Normal)
                    Player.walkingAllowed = true;
            }

            queueToArena("Cw" + Encoding.encodeVL64(secondsLeft));
        }

        /// <summary>
        /// True when every tile is disabled or sealed, so no step can change the field any more; a
        /// single colourable tile is enough to return false.
        /// </summary>
        private bool fieldIsFull()
        {
            foreach (bbTile Tile in Tiles)
            {
                if (Tile.Colour == bbColour.Disabled || Tile.State == bbTileState.Sealed)
                    continue;

                return false;
            }

            return true;
        }

        private void finishRound()
        {
            State = gameState.Ended;
            Playing = false;
            // Clearing the timers drops pending stun ends, power ends and pin despawns, so none of
            // them runs in the score window.
            Timers.Clear();
            foreach (gamePlayer Player in activePlayers)
            {
                Player.stopWalking();
                Player.walkingAllowed = false;
                Player.clickedRestart = false;
            }

            // Recomputed before the final status so that the team points in it, and in the
            // results, match the last tiles.
            calculateScores();
            sendStatus(); // final tiles for everyone still watching

            restartSecondsLeft = Math.Max(1, Config.Game_scoreWindow_restartGame_Seconds);

            // Results layout: restart window, team count, then per team the player count, each
            // player's object ID, name and score, and the team's points.
            StringBuilder Results = new StringBuilder("Cx" + Encoding.encodeVL64(restartSecondsLeft) +
                                                      Encoding.encodeVL64(teamAmount));
            for (int team = 0; team < teamAmount; team++)
            {
                List<gamePlayer> Players = Teams[team];
                Results.Append(Encoding.encodeVL64(Players.Count));
                // An empty team writes only its count of 0, with no team score entry.
                if (Players.Count == 0)
                    continue;

                // Every entry in the team list is written, including players who left during the
                // round, with their object ID and last score.
                foreach (gamePlayer Player in Players)
                    Results.Append(Encoding.encodeVL64(Player.objectID) + Player.User._Username +
                                   Convert.ToChar(2) + Encoding.encodeVL64(Player.Score));
                Results.Append(Encoding.encodeVL64(teamPoints[team]));
            }

            queueToArena(Results.ToString());

            // The same record goes to the lobby's finished list and to observers.
            gameLobby.finishedGame Finished = results();
            Lobby.addFinished(Finished);
            queueToObservers("Ci" + finishedInfo(Finished));

            // Queued last, so the statistics queries run in flush after the results packets are
            // sent.
            saveScores();
        }

        /// <summary>
        /// Snapshot for the lobby: name, owner, map, powerups, and per team each listed player's
        /// name and score with the team total. A null teamPoints gives totals of 0.
        /// </summary>
        private gameLobby.finishedGame results()
        {
            gameLobby.finishedGame Results = new gameLobby.finishedGame();
            Results.ID = ID;
            Results.Name = Name;
            Results.ownerName = ownerName;
            Results.mapID = mapID;
            Results.Powerups = powerupList;
            Results.teamScores = new int[teamAmount];
            Results.playerNames = new string[teamAmount][];
            Results.playerScores = new int[teamAmount][];
            for (int team = 0; team < teamAmount; team++)
            {
                List<gamePlayer> Players = Teams[team];
                Results.teamScores[team] = teamPoints != null ? teamPoints[team] : 0;
                Results.playerNames[team] = new string[Players.Count];
                Results.playerScores[team] = new int[Players.Count];
                for (int player = 0; player < Players.Count; player++)
                {
                    Results.playerNames[team][player] = Players[player].User._Username;
                    Results.playerScores[team][player] = Players[player].Score;
                }
            }

            return Results;
        }

        // the database writes run after the game lock is released
        private void saveScores()
        {
            // Collects the points of teams with anyone listed, sorted highest first, to decide
            // whether the round had a winner.
            List<int> Sorted = new List<int>();
            for (int team = 0; team < teamAmount; team++)
            {
                if (Teams[team].Count > 0)
                    Sorted.Add(teamPoints[team]);
            }

            Sorted.Sort();
            Sorted.Reverse();

            // A win needs two or more such teams, a top score above 0 and no tie at the top. With
            // 40 and 40 there is no win, and every player's save adds 0 points; with 50 and 30
            // each player adds their own score, negatives counted as 0. The played count rises
            // either way.
            bool gameWasWon = Sorted.Count >= 2 && Sorted[0] > 0 && Sorted[0] != Sorted[1];
            foreach (gamePlayer Player in activePlayers)
            {
                int userID = Player.User.userID;
                int Score = gameWasWon ? Math.Max(0, Player.Score) : 0;
                // userID and Score are locals of this iteration, so each delegate writes its own
                // user and score after the lock.
                afterLock.Add(delegate
                {
                    using (var dbClient = Eucalypt.dbManager.GetClient())
                    {
                        dbClient.AddParamWithValue("score", Score);
                        dbClient.AddParamWithValue("userid", userID);
                        dbClient.runQuery("UPDATE users SET bb_playedgames = bb_playedgames + 1,bb_totalpoints = bb_totalpoints + @score WHERE id = @userid LIMIT 1");
                    }
                });
            }
        }

        /// <summary>
        /// Records a rematch vote during the score window and shows it to the arena. When every
        /// active player has voted, the next round starts at once instead of waiting for
        /// restartTimeout.
        /// </summary>
        internal void clickRestart(gamePlayer Player)
        {
            lock (gameLock)
            {
                // Only players still in the game may vote, once each; repeat clicks are ignored
                // without a packet.
                if (State != gameState.Ended || !Player.inGame || Player.clickedRestart)
                    return;

                Player.clickedRestart = true;
                queueToArena("Cu" + Encoding.encodeVL64(Player.objectID));

                bool Everyone = true;
                // Only active players are counted, so players who left don't hold up the restart.
                foreach (gamePlayer Member in activePlayers)
                {
                    if (!Member.clickedRestart)
                        Everyone = false;
                }

                if (Everyone)
                    restartRound();
            }

            flush();
        }

        /// <summary>
        /// Runs when the score window runs out. With no votes the game closes; otherwise players
        /// who didn't vote are taken out and sent back to the lobby room, and the rest get a new
        /// round.
        /// </summary>
        private void restartTimeout()
        {
            bool anyoneReady = false;
            foreach (gamePlayer Member in activePlayers)
            {
                if (Member.clickedRestart)
                    anyoneReady = true;
            }

            if (!anyoneReady)
            {
                removeUnlocked(); // nobody wants a rematch, nothing left to keep open
            }
            else
            {
                foreach (gamePlayer Member in activePlayers)
                {
                    if (Member.clickedRestart)
                        continue;

                    bool wasInArena = Member.inArena;
                    leaveUnlocked(Member);
                    if (wasInArena)
                        queueSend(Member.User, "D^I" + Encoding.encodeVL64(Lobby.roomID));
                    if (Member.User.gamePlayer == Member)
                        Member.User.gamePlayer = null;
                }

                // leaveUnlocked can close the game by itself, and a closed game must not start
                // another round.
                if (!removed)
                    restartRound();
            }
        }

        /// <summary>
        /// Starts the rematch in the same arena and gathers the IDs of leftover powerups, pins and
        /// carried powerups before prepareRound clears the lists. It then prunes leavers, takes a
        /// new game ID and prepares the round. It sends despawns, a start packet with each ball's
        /// ID, position and rotation, a full status and an observer update.
        /// </summary>
        private void restartRound()
        {
            // the previous round's arena has to be empty before the new one starts
            List<int> staleIDs = new List<int>();
            foreach (bbPowerup Powerup in fieldPowerups)
                staleIDs.Add(Powerup.ID);
            foreach (bbPin Pin in Pins)
                staleIDs.Add(Pin.ID);
            foreach (gamePlayer Player in activePlayers)
            {
                if (Player.heldPowerup != null)
                    staleIDs.Add(Player.heldPowerup.ID);
            }

            // Players who left the last round were kept for its results; from here on they are
            // gone from the team lists.
            foreach (List<gamePlayer> team in Teams)
                team.RemoveAll(delegate(gamePlayer Player) { return !Player.inGame; });

            ID = Interlocked.Increment(ref lastGameID);
            State = gameState.Started;
            prepareRound();

            // Queued after prepareRound emptied queuedEvents, so these despawns go out with the
            // first status packet of the new round.
            foreach (int ObjectID in staleIDs)
                queueEvent(despawnEvent(ObjectID));

            StringBuilder Match = new StringBuilder("Cy" + Encoding.encodeVL64(prepareSecondsLeft));
            List<gamePlayer> Players = activePlayers;
            Match.Append(Encoding.encodeVL64(Players.Count));
            foreach (gamePlayer Player in Players)
                Match.Append(Encoding.encodeVL64(Player.objectID) + Encoding.encodeVL64(Player.X) +
                             Encoding.encodeVL64(Player.Y) + Encoding.encodeVL64(Player.Rotation));

            queueToArena(Match.ToString());
            queueToArena("Cs" + fullStatusUnlocked());
            queueToObservers("Ci" + instanceInfo());
        }

        // countdown, then the ball, powerup and pin objects, then the tiles (y outer)
        internal string fullStatus()
        {
            // Locked wrapper for callers outside the game; restartRound, which already holds the
            // lock, calls fullStatusUnlocked directly.
            lock (gameLock)
            {
                return fullStatusUnlocked();
            }
        }

        /// <summary>
        /// Complete arena snapshot. It holds a header with the countdown seconds left (0 once
        /// playing) and the configured countdown length, then every ball in full, each floor
        /// powerup and each pin. Last come the map size and the colour and state of every tile.
        /// </summary>
        private string fullStatusUnlocked()
        {
            StringBuilder Status = new StringBuilder();
            Status.Append(Encoding.encodeVL64(1) +
                          Encoding.encodeVL64(Playing ? 0 : Math.Max(0, prepareSecondsLeft)) +
                          Encoding.encodeVL64(Math.Max(1, Config.Game_Countdown_Seconds)));

            List<string> Objects = new List<string>();
            foreach (gamePlayer Player in activePlayers)
            {
                // Players without an avatar (objectID -1) are left out.
                if (Player.objectID != -1)
                    Objects.Add(Encoding.encodeVL64(objectBall) + ballObject(Player, true));
            }

            foreach (bbPowerup Powerup in fieldPowerups)
                Objects.Add(Encoding.encodeVL64(objectPowerup) + Powerup.fullObject());
            foreach (bbPin Pin in Pins)
                Objects.Add(Encoding.encodeVL64(objectPin) + pinObject(Pin));

            Status.Append(Encoding.encodeVL64(Objects.Count));
            foreach (string Object in Objects)
                Status.Append(Object);

            // Height is written before width to match the y-outer loop, while Tiles itself is
            // indexed [x, y].
            Status.Append(Encoding.encodeVL64(Map.sizeY) + Encoding.encodeVL64(Map.sizeX));
            for (int y = 0; y < Map.sizeY; y++)
            {
                for (int x = 0; x < Map.sizeX; x++)
                    Status.Append(Encoding.encodeVL64((int) Tiles[x, y].Colour) + Encoding.encodeVL64((int) Tiles[x, y].State));
            }

            Status.Append(Encoding.encodeVL64(1) + Encoding.encodeVL64(0));
            return Status.ToString();
        }

        /// <summary>
        /// Serializes a ball: position, rotation, ball state, and the object ID of the player it
        /// colours for, or -1. Full adds the user's name, mission, figure, sex and team, plus the
        /// object ID again, for places where the ball first appears.
        /// </summary>
        private static string ballObject(gamePlayer Player, bool Full)
        {
            gamePlayer Seen = Player.colouringFor;
            StringBuilder Object = new StringBuilder();
            Object.Append(Encoding.encodeVL64(Player.objectID) + Encoding.encodeVL64(Player.X) +
                          Encoding.encodeVL64(Player.Y) + Encoding.encodeVL64(Player.Z));
            Object.Append(Encoding.encodeVL64(Player.Rotation) + Encoding.encodeVL64((int) Player.ballState) +
                          Encoding.encodeVL64(Seen != null ? Seen.objectID : -1));

            if (Full)
            {
                virtualUser User = Player.User;
                Object.Append(User._Username + Convert.ToChar(2) + User._Mission + Convert.ToChar(2) +
                              User._Figure + Convert.ToChar(2) + User._Sex + Convert.ToChar(2));
                Object.Append(Encoding.encodeVL64(Player.teamID) + Encoding.encodeVL64(Player.objectID));
            }

            return Object.ToString();
        }

        private static string pinObject(bbPin Pin)
        {
            return Encoding.encodeVL64(Pin.ID) + Encoding.encodeVL64(Pin.X) + Encoding.encodeVL64(Pin.Y) +
                   Encoding.encodeVL64(Pin.Z);
        }

        private static string despawnEvent(int objectID)
        {
            return Encoding.encodeVL64(eventDespawn) + Encoding.encodeVL64(objectID);
        }

        #endregion The match

        #region Status messages

        /// <summary>
        /// Move event to (x, y); it is queued when a step is chosen, one tick before the ball
        /// actually reaches that square.
        /// </summary>
        private static string moveEvent(gamePlayer Player, int x, int y)
        {
            return Encoding.encodeVL64(eventMove) + Encoding.encodeVL64(Player.objectID) +
                   Encoding.encodeVL64(x) + Encoding.encodeVL64(y);
        }

        private void queueEvent(string Event)
        {
            queuedEvents.Add(Event);
        }

        /// <summary>
        /// Queues a short ball update for the next status packet, used when a ball's state changes
        /// outside stepTick's own loop.
        /// </summary>
        private void queueBallUpdate(gamePlayer Player)
        {
            queuedObjects.Add(Encoding.encodeVL64(objectBall) + ballObject(Player, false));
        }

        /// <summary>
        /// Runs every 500 ms. It takes the queued object updates, then rolls each arena ball that
        /// isn't in a cannon state and adds its carried powerup and ball entries. Finally it
        /// recalculates scores and multicasts one status packet. It does nothing once the round has
        /// ended.
        /// </summary>
        private void stepTick()
        {
            if (State != gameState.Started)
                return;

            List<string> Objects = new List<string>(queuedObjects);
            queuedObjects.Clear();

            foreach (gamePlayer Player in activePlayers)
            {
                if (!Player.inArena)
                    continue;
                // Balls in these states neither roll nor get an entry this step.
                if (Player.ballState == bbBallState.ClimbingIntoCannon ||
                    Player.ballState == bbBallState.FlyingThroughAir)
                    continue;

                if (Player.heldPowerup != null)
                    Objects.Add(Encoding.encodeVL64(objectPowerup) + Player.heldPowerup.updateObject());

                rollBall(Player);
                Objects.Add(Encoding.encodeVL64(objectBall) + ballObject(Player, false));
            }

            // Scores are recalculated after the balls have rolled and before the status is built,
            // so the team points in this packet match its tiles.
            calculateScores();
            sendStatus(Objects);
        }

        // object updates already queued leave in the same packet as the event
        private void sendStatus()
        {
            List<string> Objects = new List<string>(queuedObjects);
            queuedObjects.Clear();
            sendStatus(Objects);
        }

        /// <summary>
        /// Writes the status packet: object count and entries, changed tiles, enclosure-sealed
        /// tiles, team count with each team's points, a fixed 1, then the event count and the
        /// events. The tile lists and the events are cleared, so each change is sent once.
        /// </summary>
        private void sendStatus(List<string> Objects)
        {
            StringBuilder Status = new StringBuilder("Ct");
            Status.Append(Encoding.encodeVL64(Objects.Count));
            foreach (string Object in Objects)
                Status.Append(Object);

            appendTiles(Status, changedTiles); // tiles hit by balls and powerups
            appendTiles(Status, filledTiles); // tiles sealed by enclosures
            changedTiles.Clear();
            filledTiles.Clear();

            Status.Append(Encoding.encodeVL64(teamAmount));
            for (int i = 0; i < teamAmount; i++)
                Status.Append(Encoding.encodeVL64(teamPoints[i]));

            Status.Append(Encoding.encodeVL64(1) + Encoding.encodeVL64(queuedEvents.Count));
            foreach (string Event in queuedEvents)
                Status.Append(Event);
            queuedEvents.Clear();

            queueToArena(Status.ToString());
        }

        /// <summary>
        /// Writes each tile once, in first-seen order, after a count; a tile hit twice in a step
        /// appears once, with its final state.
        /// </summary>
        private static void appendTiles(StringBuilder Status, List<bbTile> List)
        {
            List<bbTile> Unique = new List<bbTile>();
            foreach (bbTile Tile in List)
            {
                if (!Unique.Contains(Tile))
                    Unique.Add(Tile);
            }

            Status.Append(Encoding.encodeVL64(Unique.Count));
            foreach (bbTile Tile in Unique)
                Status.Append(Tile.Serialize());
        }

        #endregion Status messages

        #region Ball movement

        /// <summary>
        /// Only records the goal; the ball moves one square per step in rollBall. Clicks are
        /// ignored outside play, for frozen balls and on unwalkable squares, and a new click
        /// replaces the old goal.
        /// </summary>
        internal void walkTo(gamePlayer Player, int x, int y)
        {
            lock (gameLock)
            {
                if (State != gameState.Started || !Playing || !Player.inGame || !Player.inArena)
                    return;
                if (!Player.walkingAllowed)
                    return;
                if (!Map.isWalkable(x, y))
                    return; // only walkable clicks create goals

                Player.goalX = x;
                Player.goalY = y;
            }
        }

        // one tile per rolling step, the ball faces its own direction of travel
        private void rollBall(gamePlayer Player)
        {
            // Two-phase movement: a step chosen on one tick is announced with a move event and
            // applied on the next. At tick 1 a ball at (3, 3) picks (3, 4) and queues the move; at
            // tick 2 it reaches (3, 4), lands, and picks the next square.
            if (Player.hasNextStep)
            {
                Player.hasNextStep = false;
                Player.X = Player.nextX;
                Player.Y = Player.nextY;
                Player.Z = Map.heightAt(Player.X, Player.Y);

                // Landing effects (pickups, pins, colouring) apply only when no other ball sits on
                // that square.
                if (ballAt(Player.X, Player.Y, Player) == null)
                    landOn(Player, Player.X, Player.Y);
                if (!Player.inGame || State != gameState.Started)
                    return; // despawned
            }

            if (Player.goalX == -1 || !Player.walkingAllowed)
                return;

            // Other balls' squares and their next squares count as blocked. When Map.nextStep
            // gives null, the ball drops its goal and, if it shares a square, is pushed back.
            int[] Step = Map.nextStep(Player.X, Player.Y, Player.goalX, Player.goalY,
                occupiedSquares(Player));
            if (Step == null)
            {
                Player.stopWalking();
                bounceBack(Player);
            }
            else
            {
                // The ball turns to face the chosen step before it moves.
                Player.Rotation = bbGeometry.rotationTowards(Player.X, Player.Y, Step[0], Step[1]);
                Player.nextX = Step[0];
                Player.nextY = Step[1];
                Player.hasNextStep = true;
                queueEvent(moveEvent(Player, Step[0], Step[1]));
            }
        }

        /// <summary>
        /// Grid of squares held by other arena balls, marking both where each ball is and where it
        /// is about to go, for Map.nextStep to route around.
        /// </summary>
        private bool[,] occupiedSquares(gamePlayer Except)
        {
            bool[,] Occupied = new bool[Map.sizeX, Map.sizeY];
            foreach (gamePlayer Player in activePlayers)
            {
                if (Player == Except || !Player.inArena)
                    continue;

                if (Map.inMap(Player.X, Player.Y))
                    Occupied[Player.X, Player.Y] = true;
                if (Player.hasNextStep && Map.inMap(Player.nextX, Player.nextY))
                    Occupied[Player.nextX, Player.nextY] = true;
            }

            return Occupied;
        }

        /// <summary>
        /// First other arena ball on (x, y), or null; Except may be null to consider every ball.
        /// </summary>
        private gamePlayer ballAt(int x, int y, gamePlayer Except)
        {
            foreach (gamePlayer Player in activePlayers)
            {
                if (Player != Except && Player.inArena && Player.X == x && Player.Y == y)
                    return Player;
            }

            return null;
        }

        private bool isFreeSquare(int x, int y, gamePlayer Except)
        {
            return Map.isWalkable(x, y) && ballAt(x, y, Except) == null;
        }

        // a ball sharing its square with another slides to the square behind it, if that one is free
        private void bounceBack(gamePlayer Player)
        {
            // Acts only when another ball shares the square. The push goes one square opposite the
            // ball's facing; if that square is taken or unwalkable, the ball stays.
            if (ballAt(Player.X, Player.Y, Player) == null)
                return;

            int[] Behind = bbGeometry.behind(Player.X, Player.Y, Player.Rotation);
            if (isFreeSquare(Behind[0], Behind[1], Player))
            {
                Player.X = Behind[0];
                Player.Y = Behind[1];
                Player.Z = Map.heightAt(Player.X, Player.Y);
            }
        }

        #endregion Ball movement

        #region Colouring and scoring

        /// <summary>
        /// Null for coordinates outside the map, so callers can probe neighbours at the edge
        /// without range checks.
        /// </summary>
        private bbTile tileAt(int x, int y)
        {
            if (!Map.inMap(x, y))
                return null;

            return Tiles[x, y];
        }

        /// <summary>
        /// Effects of arriving on a square, in order: pick up a floor powerup; break on a pin,
        /// which ends the landing; skip disabled tiles. Then the ball state decides: a spring seals
        /// the tile for the team, a drill resets it, and any other state makes a normal hit.
        /// </summary>
        private void landOn(gamePlayer Player, int x, int y)
        {
            bbTile Tile = tileAt(x, y);
            if (Tile == null)
                return;

            pickUpPowerup(Player, x, y);

            if (stepOnPin(Player, x, y))
                return; // the pin is picked up, the tile keeps its state

            if (Tile.Colour == bbColour.Disabled)
                return;

            if (Player.ballState == bbBallState.HighJumps) // spring
            {
                if (Tile.State == bbTileState.Sealed)
                    return;

                Tile.Scores.Clear(); // the full points move to the springing player
                bbColour TeamColour = (bbColour) Player.colourTeamID;
                Tile.Colour = TeamColour;
                Tile.State = bbTileState.Sealed;
                // Tile.Colour is already set here, so addScore sees the team's colour and gives
                // the sealed value of 14.
                addScore(Tile, Player, bbTileState.Sealed, TeamColour);
                // A newly sealed tile can close an enclosure; fillEnclosed checks its four
                // neighbours.
                fillEnclosed(Tile, Player.colourTeamID);
                changedTiles.Add(Tile);
            }
            else if (Player.ballState == bbBallState.CleaningTiles) // drill
            {
                // The tile is resent only when Reset reports a change.
                if (Tile.Reset())
                    changedTiles.Add(Tile);
            }
            else
            {
                hitTile(Tile, Player, false);
            }
        }

        // normal steps, lightbulb and flashlight
        private void hitTile(bbTile Tile, gamePlayer Player, bool Boosted)
        {
            // Applies one colouring hit in the player's colour team, leaving disabled and sealed
            // tiles alone. Boosted hits (lightbulb, flashlight) treat an untouched tile as touched
            // first, and give a foreign tile Clicked even on map 5.
            if (Tile.Colour == bbColour.Disabled || Tile.State == bbTileState.Sealed)
                return;

            int Team = Player.colourTeamID;
            // This local State is the tile's state and hides the game's State field within this
            // method.
            bbTileState State = Tile.State;
            if (Boosted && State == bbTileState.Untouched)
                State = bbTileState.Touched;

            bbTileState newState;
            bbColour newColour = (bbColour) Team;

            // The player's own colour moves the tile one state up, never beyond Sealed; a foreign
            // colour starts it again at Clicked, or at Touched on map 5 when not boosted.
            if (Tile.Colour == newColour)
                newState = (bbTileState) Math.Min((int) State + 1, (int) bbTileState.Sealed);
            else if (Boosted)
                newState = bbTileState.Clicked;
            else
                newState = mapID == 5 ? bbTileState.Touched : bbTileState.Clicked;

            // Scored before the tile changes, because addScore compares against the old colour.
            // Example off map 5: a team 1 step on a team 0 Clicked tile makes it team 1 Clicked,
            // worth 6 + 2 = 8, and team 0's entries on it are dropped.
            addScore(Tile, Player, newState, newColour);
            Tile.Colour = newColour;
            Tile.State = newState;
            // Reaching Sealed by repeated steps can close an enclosure, just as a spring can.
            if (newState == bbTileState.Sealed)
                fillEnclosed(Tile, Team);
            changedTiles.Add(Tile);
        }

        // scores of other teams are dropped when the tile changes colour
        private void addScore(bbTile Tile, gamePlayer Player, bbTileState newState, bbColour newColour)
        {
            // Points follow the tile's new state: Touched 2, Clicked 6, Pressed 10, and Sealed 14
            // only when the tile already has this colour; otherwise the value is -1. Taking a tile
            // from another colour adds 2, so a cannon sealing a foreign tile gets -1 + 2 = 1 point
            // and an entry of 1.
            int Points = -1;
            if (newState == bbTileState.Touched)
                Points = 2;
            else if (newState == bbTileState.Clicked)
                Points = 6;
            else if (newState == bbTileState.Pressed)
                Points = 10;
            else if (newState == bbTileState.Sealed && Tile.Colour == newColour)
                Points = 14;

            if (Tile.Colour != newColour && Tile.Colour != bbColour.None)
                Points += 2; // covering a tile which belonged to someone else

            if (Tile.Colour != newColour)
            {
                int newTeam = (int) newColour;
                // Only entries for the new colour's team survive a colour change, so former owners
                // lose the points they earned on this tile.
                Tile.Scores.RemoveAll(delegate(bbScore Score) { return Score.teamID != newTeam; });
            }

            // Sealing an uncoloured tile gets no bonus, stays at -1 and adds no score
            // entry.
            if (Points != -1)
                Tile.Scores.Add(new bbScore(Points, (int) newColour, Player.scoringUserID));
        }

        // tiles enclosed by the team's sealed tiles are sealed in its colour
        private void fillEnclosed(bbTile Sealed, int teamID)
        {
            // From each open neighbour of a newly sealed tile, finds the area enclosed by the
            // team's sealed tiles and seals all of it in the sealing tile's colour, adding no
            // score entry. For example, an open tile whose four neighbours are the team's sealed
            // tiles is sealed as soon as the last of them is.
            int[][] Directions = new int[][]
            {
                new int[] {0, -1},
                new int[] {1, 0},
                new int[] {0, 1},
                new int[] {-1, 0}
            };

            foreach (int[] Direction in Directions)
            {
                bbTile Start = tileAt(Sealed.X + Direction[0], Sealed.Y + Direction[1]);
                if (Start == null || Start.State == bbTileState.Sealed || Start.Colour == bbColour.Disabled)
                    continue;

                // An area that leaks to the map edge or to a disabled square comes back empty, so
                // nothing is filled from that side.
                List<bbTile> Area = enclosedArea(Start, teamID);
                foreach (bbTile Tile in Area)
                {
                    if (Tile.State == bbTileState.Sealed)
                        continue; // already sealed

                    // As in addScore, the other teams' entries go with the old colour.
                    Tile.Scores.RemoveAll(delegate(bbScore Score) { return Score.teamID != teamID; });
                    // Sealed.Colour is the team's colour, because every caller sets it before
                    // calling fillEnclosed.
                    Tile.Colour = Sealed.Colour;
                    Tile.State = bbTileState.Sealed;
                    filledTiles.Add(Tile);
                }
            }
        }

        // empty when the area reaches the map edge or a missing square
        private List<bbTile> enclosedArea(bbTile Start, int teamID)
        {
            // Flood fill over four neighbours from Start, through every tile that isn't this
            // team's sealed tile. Reaching a square outside the map or a disabled one aborts with
            // an empty list. Otherwise it returns every visited tile, including Start and any
            // tiles sealed by other teams.
            List<bbTile> Found = new List<bbTile>();
            bool[,] Visited = new bool[Map.sizeX, Map.sizeY];
            // This is a depth-first stack; the order doesn't change which tiles
            // are found.
            Stack<bbTile> Pending = new Stack<bbTile>();
            Pending.Push(Start);
            // Tiles are marked when pushed, so none is pushed twice.
            Visited[Start.X, Start.Y] = true;

            int[][] Directions = new int[][]
            {
                new int[] {0, -1},
                new int[] {1, 0},
                new int[] {0, 1},
                new int[] {-1, 0}
            };

            while (Pending.Count > 0)
            {
                bbTile Tile = Pending.Pop();
                foreach (int[] Direction in Directions)
                {
                    bbTile Next = tileAt(Tile.X + Direction[0], Tile.Y + Direction[1]);
                    if (Next == null || Next.Colour == bbColour.Disabled)
                        return new List<bbTile>(); // open gap to the map edge or a missing square
                    if (Visited[Next.X, Next.Y])
                        continue;
                    if (Next.Colour == (bbColour) teamID && Next.State == bbTileState.Sealed)
                        continue; // the enclosing wall itself

                    Visited[Next.X, Next.Y] = true;
                    Pending.Push(Next);
                }

                Found.Add(Tile);
            }

            return Found;
        }

        /// <summary>
        /// Rebuilds all scores from the tiles: each score entry adds its points to its team and to
        /// its user ID. Each team-list player then gets their user's total, or 0 with no entries,
        /// and teamPoints is replaced. A tile holding entries 2 and 6 for user 7 of team 0 gives
        /// both eight points.
        /// </summary>
        private void calculateScores()
        {
            if (Tiles == null)
                return;

            int[] Points = new int[teamAmount];
            Dictionary<int, int> PerPlayer = new Dictionary<int, int>();
            foreach (bbTile Tile in Tiles)
            {
                foreach (bbScore Score in Tile.Scores)
                {
                    // An entry whose team is outside 0 to teamAmount - 1 still counts for its
                    // player but for no team.
                    if (Score.teamID >= 0 && Score.teamID < teamAmount)
                        Points[Score.teamID] += Score.Points;

                    int Existing;
                    PerPlayer.TryGetValue(Score.userID, out Existing);
                    PerPlayer[Score.userID] = Existing + Score.Points;
                }
            }

            teamPoints = Points;
            foreach (List<gamePlayer> team in Teams)
            {
                foreach (gamePlayer Player in team)
                {
                    int Value;
                    PerPlayer.TryGetValue(Player.User.userID, out Value);
                    Player.Score = Value;
                }
            }
        }

        #endregion Colouring and scoring

        #region Powerups

        /// <summary>
        /// Drops at most one powerup, and only while types are enabled, the map isn't 5 and fewer
        /// than two lie on the floor. It tries up to 200 random squares that are enabled and free
        /// of balls and powerups; if all of them fail, nothing spawns this time.
        /// </summary>
        private void spawnPowerup(bool byChance)
        {
            if (enabledPowerups.Length == 0 || mapID == 5)
                return;
            if (fieldPowerups.Count >= maxPowerupsOnField)
                return;
            // NextDouble lies in [0, 1), so values below 0.06 pass: on average about one spawn
            // every seventeen seconds of play while a slot is free.
            if (byChance && Random.NextDouble() >= 0.06)
                return;

            for (int attempt = 0; attempt < 200; attempt++)
            {
                int x = Random.Next(0, Map.sizeX);
                int y = Random.Next(0, Map.sizeY);
                bbTile Tile = Tiles[x, y];
                if (Tile.Colour == bbColour.Disabled || ballAt(x, y, null) != null ||
                    powerupAt(x, y) != null)
                    continue;

                bbPowerup Powerup = new bbPowerup();
                Powerup.ID = ++objectCounter;
                Powerup.Type = (bbPowerupType) enabledPowerups[Random.Next(0, enabledPowerups.Length)];
                Powerup.X = x;
                Powerup.Y = y;
                Powerup.Z = Tile.Z;
                // Random.Next's upper bound is exclusive, so a powerup lies on the floor for 20 to
                // 30 seconds.
                Powerup.secondsLeft = Random.Next(20, 31);
                fieldPowerups.Add(Powerup);
                queueEvent(Encoding.encodeVL64(eventSpawn) + Encoding.encodeVL64(objectPowerup) + Powerup.fullObject());
                return;
            }
        }

        private bbPowerup powerupAt(int x, int y)
        {
            foreach (bbPowerup Powerup in fieldPowerups)
            {
                if (Powerup.X == x && Powerup.Y == y)
                    return Powerup;
            }

            return null;
        }

        /// <summary>
        /// Ages floor and carried powerups by one second; any that reaches 0 is removed and
        /// despawned. The floor list is walked backwards so RemoveAt doesn't skip the next entry.
        /// </summary>
        private void expirePowerups()
        {
            for (int i = fieldPowerups.Count - 1; i >= 0; i--)
            {
                bbPowerup Powerup = fieldPowerups[i];
                if (--Powerup.secondsLeft <= 0)
                {
                    fieldPowerups.RemoveAt(i);
                    queueEvent(despawnEvent(Powerup.ID));
                }
            }

            foreach (gamePlayer Player in activePlayers)
            {
                bbPowerup held = Player.heldPowerup;
                if (held != null && --held.secondsLeft <= 0)
                {
                    Player.heldPowerup = null;
                    queueEvent(despawnEvent(held.ID));
                }
            }
        }

        /// <summary>
        /// Moves the floor powerup at (x, y) onto the player with 15 seconds left. A question mark
        /// turns into a random enabled type other than itself at this point. The pickup event and
        /// the short powerup entry go out with the next status packet.
        /// </summary>
        private void pickUpPowerup(gamePlayer Player, int x, int y)
        {
            bbPowerup Powerup = powerupAt(x, y);
            if (Powerup == null)
                return;

            if (Powerup.Type == bbPowerupType.QuestionMark)
            {
                List<int> Choices = new List<int>();
                foreach (int enabled in enabledPowerups)
                {
                    if (enabled != (int) bbPowerupType.QuestionMark)
                        Choices.Add(enabled);
                }

                if (Choices.Count > 0)
                    Powerup.Type = (bbPowerupType) Choices[Random.Next(0, Choices.Count)];
            }

            fieldPowerups.Remove(Powerup);
            Powerup.secondsLeft = 15;
            Powerup.holderID = Player.objectID;
            Player.heldPowerup = Powerup;

            queueEvent(Encoding.encodeVL64(eventPickup) + Encoding.encodeVL64(Player.objectID) +
                       Encoding.encodeVL64(Powerup.ID) + Encoding.encodeVL64((int) Powerup.Type));
            queuedObjects.Add(Encoding.encodeVL64(objectPowerup) + Powerup.updateObject());
        }

        /// <summary>
        /// Fires the carried powerup with the given ID. The call is rejected outside play, for
        /// frozen balls, or when the ID doesn't match. The activate event is queued before the
        /// effect runs, so effect events follow it in the same status packet.
        /// </summary>
        internal void usePowerup(gamePlayer Player, int powerupID)
        {
            lock (gameLock)
            {
                if (State != gameState.Started || !Playing || !Player.inGame || !Player.inArena)
                    return;
                if (!Player.walkingAllowed)
                    return;

                bbPowerup Powerup = Player.heldPowerup;
                if (Powerup == null || Powerup.ID != powerupID)
                    return;

                Player.heldPowerup = null;
                queueEvent(Encoding.encodeVL64(eventActivate) + Encoding.encodeVL64(Player.objectID) +
                           Encoding.encodeVL64(Powerup.ID) + Encoding.encodeVL64(Player.Rotation) +
                           Encoding.encodeVL64((int) Powerup.Type));

                // Spring and drill share useTimedState; a type without a case here only produces
                // the activate event.
                switch (Powerup.Type)
                {
                    case bbPowerupType.Lightbulb:
                        useLightbulb(Player);
                        break;
                    case bbPowerupType.Spring:
                        useTimedState(Player, bbBallState.HighJumps);
                        break;
                    case bbPowerupType.Flashlight:
                        useFlashlight(Player);
                        break;
                    case bbPowerupType.Cannon:
                        useCannon(Player);
                        break;
                    case bbPowerupType.BoxOfPins:
                        useBoxOfPins(Player);
                        break;
                    case bbPowerupType.Harlequin:
                        useHarlequin(Player);
                        break;
                    case bbPowerupType.Bomb:
                        useBomb(Player);
                        break;
                    case bbPowerupType.Drill:
                        useTimedState(Player, bbBallState.CleaningTiles);
                        break;
                }
            }

            flush();
        }

        // the tiles in front of the rotation, stopping at the first unwalkable square
        private List<int[]> lineInFront(gamePlayer Player)
        {
            // Squares from the one in front of the player onward in the facing direction, ending
            // before the first unwalkable square. The list is empty when the square right in front
            // is blocked, and never longer than the longer map side.
            List<int[]> Line = new List<int[]>();
            int x = Player.X, y = Player.Y;
            int longest = Math.Max(Map.sizeX, Map.sizeY);
            for (int distance = 0; distance < longest; distance++)
            {
                int[] Square = bbGeometry.inFront(x, y, Player.Rotation);
                if (!Map.isWalkable(Square[0], Square[1]))
                    break;
                Line.Add(Square);
                x = Square[0];
                y = Square[1];
            }

            return Line;
        }

        /// <summary>
        /// Boosted hits on the squares bbGeometry.circle returns for radius 5 around the player,
        /// skipping any outside the map.
        /// </summary>
        private void useLightbulb(gamePlayer Player)
        {
            foreach (int[] Square in bbGeometry.circle(Player.X, Player.Y, 5))
            {
                bbTile Tile = tileAt(Square[0], Square[1]);
                if (Tile != null)
                    hitTile(Tile, Player, true);
            }
        }

        /// <summary>
        /// Boosted hits along the facing line, up to the first unwalkable square.
        /// </summary>
        private void useFlashlight(gamePlayer Player)
        {
            foreach (int[] Square in lineInFront(Player))
            {
                bbTile Tile = tileAt(Square[0], Square[1]);
                if (Tile != null)
                    hitTile(Tile, Player, true);
            }
        }

        /// <summary>
        /// Puts the ball into a power state for ten seconds. powerCount numbers each use, so when
        /// the power is used again the older timer sees a newer count and leaves the state alone;
        /// only the latest use ends it.
        /// </summary>
        private void useTimedState(gamePlayer Player, bbBallState Power)
        {
            Player.ballState = Power;
            queueBallUpdate(Player);
            int Use = ++Player.powerCount;
            addTimer(powerMilliseconds, delegate
            {
                // When the state changed meanwhile, say through a stun, or the power was used
                // again, this timer doesn't clear it.
                if (Player.ballState != Power || Player.powerCount != Use)
                    return; // hit since

                Player.ballState = bbBallState.Normal;
                queueBallUpdate(Player);
            });
        }

        /// <summary>
        /// Freezes the ball in the given state for five seconds, using stunCount the way
        /// useTimedState uses powerCount. When the stun ends, the ball returns to Normal and walks
        /// again only if the match is playing.
        /// </summary>
        private void stun(gamePlayer Player, bbBallState State)
        {
            Player.stopWalking();
            Player.walkingAllowed = false;
            Player.ballState = State;
            queueBallUpdate(Player);
            int Stun = ++Player.stunCount;
            addTimer(stunMilliseconds, delegate
            {
                // A newer stun runs its own five seconds.
                if (!Player.inGame || Player.stunCount != Stun)
                    return;

                // Playing is false during the countdown, so a ball whose stun ends then stays
                // frozen until beginMatch.
                Player.walkingAllowed = Playing;
                Player.ballState = bbBallState.Normal;
                queueBallUpdate(Player);
            });
        }

        /// <summary>
        /// Fires the ball along its facing line. Each colourable tile on the line that isn't
        /// already the team's sealed tile is sealed for the team, and the ball jumps to the last
        /// square. After 200 ms balls on the line are pushed sideways and stunned; after 800 ms the
        /// shooter is stunned. A blocked line uses the ball's own square.
        /// </summary>
        private void useCannon(gamePlayer Player)
        {
            Player.stopWalking();
            Player.walkingAllowed = false;

            List<int[]> Line = lineInFront(Player);
            if (Line.Count == 0)
                Line.Add(new int[] {Player.X, Player.Y});

            // every tile on the flight line is sealed in the team colour
            int Team = Player.colourTeamID;
            bbColour TeamColour = (bbColour) Team;
            foreach (int[] Square in Line)
            {
                bbTile Tile = tileAt(Square[0], Square[1]);
                if (Tile == null || Tile.Colour == bbColour.Disabled)
                    continue;

                if (Tile.State == bbTileState.Sealed && Tile.Colour == TeamColour)
                    continue;

                addScore(Tile, Player, bbTileState.Sealed, TeamColour);
                Tile.Colour = TeamColour;
                Tile.State = bbTileState.Sealed;
                fillEnclosed(Tile, Team);
                changedTiles.Add(Tile);
            }

            // The shooter is moved at once; the 200 ms job passes it as Except, so it isn't caught
            // on its own landing square.
            int[] Target = Line[Line.Count - 1];
            int Direction = Player.Rotation;
            Player.ballState = bbBallState.FlyingThroughAir;
            queueBallUpdate(Player);
            queueEvent(moveEvent(Player, Target[0], Target[1]));
            Player.X = Target[0];
            Player.Y = Target[1];
            Player.Z = Map.heightAt(Player.X, Player.Y);

            // If the round has changed by the time this is due, runTimers drops the job.
            addTimer(200, delegate
            {
                foreach (int[] Square in Line)
                {
                    gamePlayer Caught = ballAt(Square[0], Square[1], Player);
                    if (Caught == null)
                        continue;

                    // slides to the left or right of the travel direction or stays
                    int[][] Sides = new int[][]
                    {
                        bbGeometry.toTheRight(Square[0], Square[1], Direction),
                        bbGeometry.toTheLeft(Square[0], Square[1], Direction)
                    };
                    foreach (int[] Side in Sides)
                    {
                        // Right is tried before left; a ball with neither side free stays on its
                        // square but is still stunned.
                        if (!isFreeSquare(Side[0], Side[1], Caught))
                            continue;

                        queueEvent(moveEvent(Caught, Side[0], Side[1]));
                        Caught.X = Side[0];
                        Caught.Y = Side[1];
                        Caught.Z = Map.heightAt(Caught.X, Caught.Y);
                        break;
                    }

                    stun(Caught, bbBallState.Stunned);
                }
            });

            addTimer(800, delegate
            {
                if (Player.inGame)
                    stun(Player, bbBallState.Stunned);
            }); // after landing, the shooter is stunned too
        }

        // random pins around a square six squares in front of the player
        private void useBoxOfPins(gamePlayer Player)
        {
            // Walks six squares ahead along the facing direction without map checks, then takes
            // the radius 3 circle around that square in random order. It places 8 to 15 pins
            // there, skipping each candidate half the time and never using the player's own square
            // or next step.
            int x = Player.X, y = Player.Y;
            for (int i = 0; i < 6; i++) // six squares in front of the player
            {
                int[] Front = bbGeometry.inFront(x, y, Player.Rotation);
                x = Front[0];
                y = Front[1];
            }

            List<int[]> Spiral = bbGeometry.circle(x, y, 3);
            for (int i = Spiral.Count - 1; i > 0; i--) // shuffled so the pattern isn't predictable
            {
                int j = Random.Next(0, i + 1);
                int[] Swap = Spiral[i];
                Spiral[i] = Spiral[j];
                Spiral[j] = Swap;
            }

            // The upper bound is exclusive, so 8 to 15 pins; fewer when the circle runs out of
            // usable squares first.
            int Amount = Random.Next(8, 16);
            int Created = 0;
            List<gamePlayer> Struck = new List<gamePlayer>();
            foreach (int[] Square in Spiral)
            {
                if (Created >= Amount)
                    break;

                int px = Square[0], py = Square[1];
                if (!Map.isWalkable(px, py))
                    continue; // outside the map or a missing square
                if (px == Player.X && py == Player.Y)
                    continue;
                if (Player.hasNextStep && px == Player.nextX && py == Player.nextY)
                    continue;
                if (Random.Next(0, 2) == 0)
                    continue;

                bbPin Pin = new bbPin();
                Pin.ID = ++objectCounter;
                Pin.X = px;
                Pin.Y = py;
                Pin.Z = Map.heightAt(px, py);
                Pins.Add(Pin);
                Created++;
                queueEvent(Encoding.encodeVL64(eventSpawn) + Encoding.encodeVL64(objectPin) + pinObject(Pin));

                // Each ball on a new pin is recorded once and broken after all pins are placed.
                gamePlayer onSquare = ballAt(px, py, null);
                if (onSquare != null && !Struck.Contains(onSquare))
                    Struck.Add(onSquare);

                // Each pin vanishes after 12 to 16 whole seconds unless it was stepped on first;
                // Remove returning false means it is already gone.
                addTimer(Random.Next(12, 17) * 1000, delegate
                {
                    if (Pins.Remove(Pin))
                        queueEvent(despawnEvent(Pin.ID));
                });
            }

            foreach (gamePlayer Struckone in Struck)
                stun(Struckone, bbBallState.BallBroken);
        }

        // checked on every landing
        private bool stepOnPin(gamePlayer Player, int x, int y)
        {
            // Breaks the ball on the first pin at (x, y) and removes that pin. The return right
            // after Remove ends the loop, so the list isn't iterated again after it changes.
            foreach (bbPin Pin in Pins)
            {
                if (Pin.X == x && Pin.Y == y)
                {
                    Pins.Remove(Pin);
                    queueEvent(despawnEvent(Pin.ID));
                    stun(Player, bbBallState.BallBroken);
                    return true;
                }
            }

            return false;
        }

        // takes over the colouring of every unaffected opponent for ten seconds
        private void useHarlequin(gamePlayer Player)
        {
            // Each opponent in Normal state who isn't already colouring for someone starts
            // colouring for this player. Ten seconds later, those still colouring for this player
            // are released, and returned to Normal if they are still in that state.
            List<gamePlayer> Affected = new List<gamePlayer>();
            foreach (gamePlayer Opponent in activePlayers)
            {
                if (Opponent.teamID == Player.teamID)
                    continue;
                if (Opponent.colouringFor != null || Opponent.ballState != bbBallState.Normal)
                    continue;

                Opponent.ballState = bbBallState.ColouringForOpponent;
                Opponent.colouringFor = Player;
                queueBallUpdate(Opponent);
                Affected.Add(Opponent);
            }

            addTimer(powerMilliseconds, delegate
            {
                foreach (gamePlayer Opponent in Affected)
                {
                    if (Opponent.colouringFor != Player)
                        continue; // changed since

                    Opponent.colouringFor = null;
                    if (Opponent.ballState == bbBallState.ColouringForOpponent)
                        Opponent.ballState = bbBallState.Normal;
                    queueBallUpdate(Opponent);
                }
            });
        }

        // resets tiles within three squares, then pushes every ball within seven squares away
        private void useBomb(gamePlayer Player)
        {
            // The bomber freezes, tiles within radius 3 are reset, and every other ball within
            // radius 7 is pushed one square away from the bomber if that square is free. All of
            // those balls, and the bomber too, are stunned.
            Player.stopWalking();
            Player.walkingAllowed = false;

            foreach (int[] Square in bbGeometry.circle(Player.X, Player.Y, 3))
            {
                if (!Map.isWalkable(Square[0], Square[1]))
                    continue;

                bbTile Tile = tileAt(Square[0], Square[1]);
                if (Tile != null && Tile.Reset())
                    changedTiles.Add(Tile);
            }

            List<gamePlayer> Hurled = new List<gamePlayer>();
            foreach (int[] Square in bbGeometry.circle(Player.X, Player.Y, 7))
            {
                gamePlayer Caught = ballAt(Square[0], Square[1], Player);
                if (Caught != null && !Hurled.Contains(Caught))
                    Hurled.Add(Caught);
            }

            foreach (gamePlayer Caught in Hurled)
            {
                // The square behind a ball turned toward the bomber is the one directly away from
                // it.
                int[] Away = bbGeometry.behind(Caught.X, Caught.Y,
                    bbGeometry.rotationTowards(Caught.X, Caught.Y, Player.X, Player.Y));
                if (isFreeSquare(Away[0], Away[1], Caught))
                {
                    Caught.X = Away[0];
                    Caught.Y = Away[1];
                    Caught.Z = Map.heightAt(Caught.X, Caught.Y);
                }

                stun(Caught, bbBallState.Stunned);
            }

            stun(Player, bbBallState.Stunned);
        }

        #endregion Powerups

        #region Chat

        /// <summary>
        /// Relays chat from a player in the arena to arena members as a shout or talk packet tagged
        /// with the ball's object ID. Members outside the arena or without an avatar aren't heard.
        /// </summary>
        internal void Chat(gamePlayer Player, string Message, bool Shout)
        {
            lock (gameLock)
            {
                if (!Player.inArena || !Player.inGame || Player.objectID == -1)
                    return;

                queueToArena((Shout ? "@Z" : "@X") + Encoding.encodeVL64(Player.objectID) + Message +
                             Convert.ToChar(2));
            }

            flush();
        }

        internal string Heightmap
        {
            get { return Map.Heightmap; }
        }

        // -1 while no round is running
        internal int matchSecondsLeft
        {
            get
            {
                lock (gameLock)
                {
                    // Gives -1 before the start, during the countdown and during the score window,
                    // so callers can tell no match clock is running.
                    return State == gameState.Started && Playing ? secondsLeft : -1;
                }
            }
        }

        #endregion Chat
    }
}
