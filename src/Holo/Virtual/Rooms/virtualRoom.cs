using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Threading;
using Holo.Managers;
using Holo.Virtual.Rooms.Games;
using Holo.Virtual.Rooms.Items;
using Holo.Virtual.Rooms.Pathfinding;
using Holo.Virtual.Rooms.Pets;
using Holo.Virtual.Users;
using Ion.Storage;

namespace Holo.Virtual.Rooms
{
    /// <summary>
    /// A loaded room: its squares, triggers, items and the units in it. A loop moves the walking
    /// units one square a step. The room stays loaded while anyone is in it.
    /// </summary>
    public class virtualRoom
    {
        /// <summary>What stands on a square. Units walk on Open and Rug squares only.</summary>
        public enum squareState
        {
            Open,
            Blocked,
            Seat,
            Rug
        }

        /// <summary>
        /// A square that does something to the unit that reaches it, as room_modeltriggers holds
        /// it: it puts the unit on the goal square facing Rotation, lets it swim there or not, and
        /// walks it on to the step square (0,0 for none).
        /// </summary>
        public class squareTrigger
        {
            internal readonly string Object;
            internal readonly int goalX;
            internal readonly int goalY;
            internal readonly int stepX;
            internal readonly int stepY;
            internal readonly bool Swim;
            internal readonly int Rotation;

            public squareTrigger(string Object, int goalX, int goalY, int stepX, int stepY, bool Swim, int Rotation)
            {
                this.Object = Object;
                this.goalX = goalX;
                this.goalY = goalY;
                this.stepX = stepX;
                this.stepY = stepY;
                this.Swim = Swim;
                this.Rotation = Rotation;
            }
        }

        private const int stepMilliseconds = 500;

        internal readonly int roomID;
        internal readonly string Name;
        internal readonly string Owner;
        internal readonly string Model;
        internal readonly gameLobby Lobby;
        internal readonly wobbleSquabble wobbleSquabble;

        private readonly object roomLock = new object();
        private readonly string Heightmap;
        private readonly int doorX;
        private readonly int doorY;
        private readonly double doorH;
        private readonly byte doorZ;
        private readonly bool[,] sqFloor;
        private readonly byte[,] sqHeight;
        private readonly squareState[,] sqState;
        private readonly squareTrigger[,] sqTrigger;

        private readonly Dictionary<int, virtualRoomUser> _Users = new Dictionary<int, virtualRoomUser>();
        private readonly Dictionary<int, floorItem> floorItems = new Dictionary<int, floorItem>();
        private readonly Dictionary<int, wallItem> wallItems = new Dictionary<int, wallItem>();
        private readonly Dictionary<int, virtualPet> _Pets = new Dictionary<int, virtualPet>();
        private readonly Random petRandom = new Random();
        private int lastRoomUID;
        private volatile bool Loaded = true;

        /// <summary>
        /// Loads a room with its model, triggers and items; null when there is no such room.
        /// </summary>
        internal static virtualRoom Load(int roomID)
        {
            DataRow Room, Model;
            DataTable Triggers, Items;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("roomid", roomID);
                Room = dbClient.getRow("SELECT name,owner,model,bb_lobby FROM rooms WHERE id = @roomid LIMIT 1");
                if (Room.Table.Columns.Count == 0)
                    return null;
                dbClient.AddParamWithValue("model", Room["model"]);
                Model = dbClient.getRow("SELECT heightmap,door_x,door_y,door_h,door_z FROM room_models WHERE model = @model LIMIT 1");
                if (Model.Table.Columns.Count == 0)
                    return null;
                Triggers = dbClient.getTable("SELECT object,x,y,goalx,goaly,stepx,stepy,swim,rotation FROM room_modeltriggers WHERE model = @model");
                Items = dbClient.getTable("SELECT id,tid,x,y,z,h,var,wallpos FROM furniture WHERE roomid = @roomid");
            }
            return new virtualRoom(roomID, Room, Model, Triggers, Items);
        }

        private virtualRoom(int roomID, DataRow Room, DataRow Model, DataTable Triggers, DataTable Items)
        {
            this.roomID = roomID;
            Name = Convert.ToString(Room["name"]);
            Owner = Convert.ToString(Room["owner"]);
            this.Model = Convert.ToString(Room["model"]);
            doorX = Convert.ToInt32(Model["door_x"]);
            doorY = Convert.ToInt32(Model["door_y"]);
            doorH = Convert.ToDouble(Model["door_h"]);
            doorZ = Convert.ToByte(Model["door_z"]);

            // Rows of height digits; an x is no square.
            List<string> Rows = new List<string>();
            foreach (string Row in Convert.ToString(Model["heightmap"]).Split('\r', '\n'))
            {
                if (Row.Length > 0)
                    Rows.Add(Row);
            }
            int sizeX = 0;
            foreach (string Row in Rows)
                sizeX = Math.Max(sizeX, Row.Length);
            sqFloor = new bool[sizeX, Rows.Count];
            sqHeight = new byte[sizeX, Rows.Count];
            sqState = new squareState[sizeX, Rows.Count];
            sqTrigger = new squareTrigger[sizeX, Rows.Count];
            StringBuilder Map = new StringBuilder();
            for (int y = 0; y < Rows.Count; y++)
            {
                for (int x = 0; x < sizeX; x++)
                {
                    char Square = x < Rows[y].Length ? Rows[y][x] : 'x';
                    if (Square >= '0' && Square <= '9')
                    {
                        sqFloor[x, y] = true;
                        sqHeight[x, y] = (byte)(Square - '0');
                    }
                    else
                        Square = 'x';
                    Map.Append(Square);
                }
                Map.Append(Convert.ToChar(13));
            }
            Heightmap = Map.ToString();

            foreach (DataRow Trigger in Triggers.Rows)
            {
                int X = Convert.ToInt32(Trigger["x"]), Y = Convert.ToInt32(Trigger["y"]);
                if (inRoom(X, Y))
                    sqTrigger[X, Y] = new squareTrigger(Convert.ToString(Trigger["object"]), Convert.ToInt32(Trigger["goalx"]), Convert.ToInt32(Trigger["goaly"]),
                        Convert.ToInt32(Trigger["stepx"]), Convert.ToInt32(Trigger["stepy"]), Convert.ToInt32(Trigger["swim"]) == 1, Convert.ToInt32(Trigger["rotation"]));
            }

            foreach (DataRow Item in Items.Rows)
            {
                int ID = Convert.ToInt32(Item["id"]);
                int templateID = Convert.ToInt32(Item["tid"]);
                if (catalogueManager.getTemplate(templateID).typeID == 2)
                    wallItems[ID] = new wallItem(ID, templateID, Convert.ToString(Item["wallpos"]), Convert.ToString(Item["var"]));
                else
                    floorItems[ID] = diskShown(new floorItem(ID, templateID, Convert.ToInt32(Item["x"]), Convert.ToInt32(Item["y"]), Convert.ToInt32(Item["z"]), Convert.ToDouble(Item["h"]), Convert.ToString(Item["var"])));
            }
            setSquareStates();
            foreach (floorItem Item in floorItems.Values)
            {
                if (petManager.isNest(Item.Sprite))
                    loadPet(Item);
            }

            if (Convert.ToInt32(Room["bb_lobby"]) == 1)
                Lobby = new gameLobby(roomID);
            wobbleSquabble = wobbleSquabble.Create(this, this.Model, sqTrigger);

            Thread Loop = new Thread(roomLoop);
            Loop.IsBackground = true;
            Loop.Name = "Room " + roomID;
            Loop.Start();
        }

        private bool inRoom(int X, int Y)
        {
            return X >= 0 && Y >= 0 && X < sqState.GetLength(0) && Y < sqState.GetLength(1);
        }

        /// <summary>
        /// Squares without floor block; an item blocks the squares it covers unless the catalogue
        /// says it can be walked over (a rug) or sat on.
        /// </summary>
        private void setSquareStates()
        {
            for (int x = 0; x < sqState.GetLength(0); x++)
                for (int y = 0; y < sqState.GetLength(1); y++)
                    sqState[x, y] = sqFloor[x, y] ? squareState.Open : squareState.Blocked;

            foreach (floorItem Item in floorItems.Values)
            {
                catalogueManager.itemTemplate Template = catalogueManager.getTemplate(Item.templateID);
                // Turned a quarter, the item's length and width swap.
                bool Turned = Item.Z == 2 || Item.Z == 6;
                int Length = Math.Max(1, Turned ? Template.Width : Template.Length);
                int Width = Math.Max(1, Turned ? Template.Length : Template.Width);
                squareState State = Template.Walkable == 1 ? squareState.Rug : Template.Walkable == 2 ? squareState.Seat : squareState.Blocked;
                for (int x = Item.X; x < Item.X + Length; x++)
                    for (int y = Item.Y; y < Item.Y + Width; y++)
                        if (inRoom(x, y) && sqState[x, y] == squareState.Open)
                            sqState[x, y] = State;
            }
        }

        #region Units

        /// <summary>
        /// Puts a new unit of the user on the door square, sends the user the room and tells the
        /// others.
        /// </summary>
        internal virtualRoomUser addUser(virtualUser User)
        {
            virtualRoomUser roomUser;
            StringBuilder Units = new StringBuilder("@\\");
            StringBuilder Statuses = new StringBuilder("@b");
            StringBuilder Floor;
            StringBuilder Wall = new StringBuilder("@m");
            lock (roomLock)
            {
                roomUser = new virtualRoomUser(++lastRoomUID, User, doorX, doorY, doorH, doorZ);
                _Users.Add(roomUser.roomUID, roomUser);
                Floor = new StringBuilder("@^" + Encoding.encodeVL64(floorItems.Count));
                foreach (virtualRoomUser Unit in _Users.Values)
                {
                    Units.Append(Unit.detailsString);
                    Statuses.Append(Unit.statusString + Convert.ToChar(13));
                }
                foreach (virtualPet Pet in _Pets.Values)
                {
                    Units.Append(Pet.detailsString);
                    Statuses.Append(Pet.statusString + Convert.ToChar(13));
                }
                foreach (floorItem Item in floorItems.Values)
                    Floor.Append(Item.ToString());
                foreach (wallItem Item in wallItems.Values)
                    Wall.Append(Item.ToString() + Convert.ToChar(13));
            }
            User.Room = this;
            User.roomUser = roomUser;

            User.sendData("@_" + Heightmap);
            User.sendData(Units.ToString());
            User.sendData(Floor.ToString());
            User.sendData(Wall.ToString());
            User.sendData(Statuses.ToString());
            sendDataExcept(User, "@\\" + roomUser.detailsString);
            sendDataExcept(User, "@b" + roomUser.statusString + Convert.ToChar(13));
            return roomUser;
        }

        /// <summary>
        /// Takes the unit out and tells the others. Returns true when the room is empty now.
        /// </summary>
        internal bool removeUser(virtualRoomUser roomUser)
        {
            bool Empty;
            lock (roomLock)
            {
                if (!_Users.Remove(roomUser.roomUID))
                    return false;
                Empty = _Users.Count == 0;
            }
            roomUser.User.Room = null;
            roomUser.User.roomUser = null;
            sendData("@]" + roomUser.roomUID);

            if (wobbleSquabble != null)
            {
                wobbleSquabble.userLeft(roomUser);
                wobbleSquabble.flush();
            }
            return Empty;
        }

        /// <summary>
        /// Stops the room once its last user has left; its pets are stored.
        /// </summary>
        internal void Unload()
        {
            Loaded = false;
            List<virtualPet> Pets;
            lock (roomLock)
            {
                Pets = new List<virtualPet>(_Pets.Values);
                _Pets.Clear();
            }
            foreach (virtualPet Pet in Pets)
                petManager.savePet(Pet);
            if (wobbleSquabble != null)
                wobbleSquabble.Stop();
        }

        internal virtualRoomUser getRoomUser(int roomUID)
        {
            lock (roomLock)
            {
                virtualRoomUser roomUser;
                _Users.TryGetValue(roomUID, out roomUser);
                return roomUser;
            }
        }

        private List<virtualRoomUser> usersSnapshot()
        {
            lock (roomLock)
                return new List<virtualRoomUser>(_Users.Values);
        }

        /// <summary>Whether a unit stands on the square.</summary>
        internal bool unitOnSquare(int X, int Y)
        {
            lock (roomLock)
            {
                foreach (virtualRoomUser roomUser in _Users.Values)
                {
                    if (roomUser.X == X && roomUser.Y == Y)
                        return true;
                }
                foreach (virtualPet Pet in _Pets.Values)
                {
                    if (Pet.X == X && Pet.Y == Y)
                        return true;
                }
                return false;
            }
        }

        /// <summary>The trigger of a square, null when it has none or lies outside the room.</summary>
        internal squareTrigger getTrigger(int X, int Y)
        {
            return inRoom(X, Y) ? sqTrigger[X, Y] : null;
        }

        internal double squareHeight(int X, int Y)
        {
            return inRoom(X, Y) ? sqHeight[X, Y] : 0;
        }

        /// <summary>
        /// Puts the unit on the square at once, stops its walk and sends its status.
        /// </summary>
        internal void placeUser(virtualRoomUser roomUser, int X, int Y)
        {
            string Status;
            lock (roomLock)
            {
                roomUser.X = X;
                roomUser.Y = Y;
                roomUser.H = squareHeight(X, Y);
                roomUser.goalX = -1;
                roomUser.goalY = -1;
                roomUser.statusManager.removeStatus("mv");
                Status = roomUser.statusString;
            }
            sendData("@b" + Status + Convert.ToChar(13));
        }

        /// <summary>
        /// Sets the unit's walk goal. Wobble Squabble first decides whether the walk is allowed.
        /// </summary>
        internal void walkTo(virtualRoomUser roomUser, int X, int Y)
        {
            if (roomUser.walkLock)
                return;
            if (wobbleSquabble != null)
            {
                bool Allowed = wobbleSquabble.walkTo(roomUser, ref X, ref Y);
                wobbleSquabble.flush();
                if (!Allowed)
                    return;
            }
            lock (roomLock)
            {
                roomUser.goalX = X;
                roomUser.goalY = Y;
            }
        }

        /// <summary>
        /// Turns the unit's head towards a square; 10 from Rotation.headRotation leaves it as it is.
        /// </summary>
        internal void lookTo(virtualRoomUser roomUser, int X, int Y)
        {
            string Status;
            lock (roomLock)
            {
                if (roomUser.goalX != -1)
                    return;
                byte Head = Rotation.headRotation(roomUser.Z1, roomUser.X, roomUser.Y, X, Y);
                if (Head == 10)
                    return;
                roomUser.Z2 = Head;
                Status = roomUser.statusString;
            }
            sendData("@b" + Status + Convert.ToChar(13));
        }

        internal bool wobbleSquabbleJump(virtualRoomUser roomUser, int goalX, int goalY)
        {
            if (wobbleSquabble == null)
                return false;
            bool Jumped = wobbleSquabble.jumpOff(roomUser, goalX, goalY, usersSnapshot());
            wobbleSquabble.flush();
            return Jumped;
        }

        internal void wobbleSquabbleNext()
        {
            if (wobbleSquabble == null)
                return;
            wobbleSquabble.nextGame(usersSnapshot());
            wobbleSquabble.flush();
        }

        #endregion

        #region Items

        /// <summary>
        /// Whether the item can stand there: every square it covers is in the room and open.
        /// </summary>
        internal bool canPlaceItem(int templateID, int X, int Y, int Rotation)
        {
            catalogueManager.itemTemplate Template = catalogueManager.getTemplate(templateID);
            bool Turned = Rotation == 2 || Rotation == 6;
            int Length = Math.Max(1, Turned ? Template.Width : Template.Length);
            int Width = Math.Max(1, Turned ? Template.Length : Template.Width);
            lock (roomLock)
            {
                for (int x = X; x < X + Length; x++)
                    for (int y = Y; y < Y + Width; y++)
                        if (!inRoom(x, y) || sqState[x, y] != squareState.Open)
                            return false;
                return true;
            }
        }

        internal void placeFloorItem(floorItem Item)
        {
            lock (roomLock)
            {
                floorItems[Item.ID] = diskShown(Item);
                setSquareStates();
            }
            sendData("A]" + Item.ToString());
        }

        internal void placeWallItem(wallItem Item)
        {
            lock (roomLock)
                wallItems[Item.ID] = Item;
            sendData("AS" + Item.ToString());
        }

        /// <summary>A song disk shows its song as stripExtra gives it where the room lists it.</summary>
        private static floorItem diskShown(floorItem Item)
        {
            if (soundMachineManager.isSongDisk(Item.Sprite))
                Item.Var = soundMachineManager.stripExtra(Item.ID, Item.Var);
            return Item;
        }

        internal floorItem getFloorItem(int itemID)
        {
            lock (roomLock)
            {
                floorItem Item;
                floorItems.TryGetValue(itemID, out Item);
                return Item;
            }
        }

        internal wallItem getWallItem(int itemID)
        {
            lock (roomLock)
            {
                wallItem Item;
                wallItems.TryGetValue(itemID, out Item);
                return Item;
            }
        }

        /// <summary>
        /// Takes the item out of the room and tells everyone. False when it isn't in the room.
        /// </summary>
        internal bool removeItem(int itemID)
        {
            bool Floor, Wall;
            lock (roomLock)
            {
                Floor = floorItems.Remove(itemID);
                Wall = !Floor && wallItems.Remove(itemID);
                if (Floor)
                    setSquareStates();
            }
            if (Floor)
                sendData("A^" + itemID);
            else if (Wall)
                sendData("AT" + itemID);
            return Floor || Wall;
        }

        /// <summary>
        /// Stores an item's new var and shows it to everyone in the room.
        /// </summary>
        internal void setItemVar(int itemID, string Var)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("id", itemID);
                dbClient.AddParamWithValue("var", Var);
                dbClient.runQuery("UPDATE furniture SET var = @var WHERE id = @id LIMIT 1");
            }
            floorItem Floor = getFloorItem(itemID);
            wallItem Wall = getWallItem(itemID);
            if (Floor != null)
            {
                Floor.Var = Var;
                sendData("A_" + Floor.ToString());
            }
            else if (Wall != null)
            {
                Wall.Var = Var;
                sendData("AU" + Wall.ToString());
            }
        }

        #endregion

        #region Room loop

        private void roomLoop()
        {
            while (Loaded)
            {
                Thread.Sleep(stepMilliseconds);
                try
                {
                    cycle();
                }
                catch (Exception e)
                {
                    Out.WriteError("Room " + roomID + ": " + e);
                }
            }
        }

        /// <summary>
        /// Moves every walking unit one square with Pathfinder, around the squares other units
        /// hold, and sends the changed statuses in one packet. A moving unit shows the square
        /// it steps to in its mv status. A goal that can't be reached stops the walk.
        /// Each pet then takes its turn (petCycle).
        /// </summary>
        private void cycle()
        {
            StringBuilder Statuses = new StringBuilder();
            List<virtualRoomUser> Arrived = new List<virtualRoomUser>();
            List<virtualPet> Finished = new List<virtualPet>();
            lock (roomLock)
            {
                bool[,] unitMap = new bool[sqState.GetLength(0), sqState.GetLength(1)];
                foreach (virtualRoomUser roomUser in _Users.Values)
                {
                    if (inRoom(roomUser.X, roomUser.Y))
                        unitMap[roomUser.X, roomUser.Y] = true;
                }
                foreach (virtualPet Pet in _Pets.Values)
                {
                    if (inRoom(Pet.X, Pet.Y))
                        unitMap[Pet.X, Pet.Y] = true;
                }

                foreach (virtualRoomUser roomUser in _Users.Values)
                {
                    // A unit that stepped last time, or stops now, sends its status once more.
                    bool Changed = roomUser.statusManager.containsStatus("mv");
                    roomUser.statusManager.removeStatus("mv");
                    if (roomUser.goalX != -1)
                    {
                        if (inRoom(roomUser.X, roomUser.Y))
                            unitMap[roomUser.X, roomUser.Y] = false;
                        int[] Next = new Pathfinder(sqState, sqHeight, unitMap).getNext(roomUser.X, roomUser.Y, roomUser.goalX, roomUser.goalY);
                        if (Next == null)
                        {
                            roomUser.goalX = -1;
                            roomUser.goalY = -1;
                            Changed = true;
                        }
                        else
                        {
                            roomUser.Z1 = Rotation.Calculate(roomUser.X, roomUser.Y, Next[0], Next[1]);
                            roomUser.Z2 = roomUser.Z1;
                            double nextH = squareHeight(Next[0], Next[1]);
                            roomUser.statusManager.addStatus("mv", Next[0] + "," + Next[1] + "," + Pets.virtualPet.formatHeight(nextH));
                            // The status shows the square the unit leaves and the one it steps to.
                            Statuses.Append(roomUser.statusString + Convert.ToChar(13));
                            Changed = false;

                            roomUser.X = Next[0];
                            roomUser.Y = Next[1];
                            roomUser.H = nextH;
                            if (roomUser.X == roomUser.goalX && roomUser.Y == roomUser.goalY)
                            {
                                roomUser.goalX = -1;
                                roomUser.goalY = -1;
                                Arrived.Add(roomUser);
                            }
                        }
                        if (inRoom(roomUser.X, roomUser.Y))
                            unitMap[roomUser.X, roomUser.Y] = true;
                    }
                    if (Changed)
                        Statuses.Append(roomUser.statusString + Convert.ToChar(13));
                }
                foreach (virtualPet Pet in _Pets.Values)
                    petCycle(Pet, Statuses, Finished);
            }

            if (Statuses.Length > 0)
                sendData("@b" + Statuses.ToString());
            foreach (virtualRoomUser roomUser in Arrived)
                squareReached(roomUser);
            foreach (virtualPet Pet in Finished)
                petFinished(Pet);
        }

        /// <summary>
        /// A unit reached the end of its walk: the square's trigger acts. Wobble Squabble takes
        /// its own squares; a pool trigger puts the unit in or out of the water.
        /// </summary>
        private void squareReached(virtualRoomUser roomUser)
        {
            squareTrigger Trigger = getTrigger(roomUser.X, roomUser.Y);
            if (Trigger == null)
                return;

            if (wobbleSquabble.isGameSquare(Trigger.Object))
            {
                if (wobbleSquabble == null)
                    return;
                wobbleSquabble.squareReached(roomUser, Trigger, usersSnapshot());
                wobbleSquabble.flush();
            }
            else if (Trigger.Object == "pool")
            {
                if (Trigger.Swim)
                    roomUser.statusManager.addStatus("swim", "");
                else
                    roomUser.statusManager.removeStatus("swim");
                roomUser.Z1 = (byte)Trigger.Rotation;
                roomUser.Z2 = roomUser.Z1;
                placeUser(roomUser, Trigger.goalX, Trigger.goalY);
                if (Trigger.stepX != 0 || Trigger.stepY != 0)
                    walkTo(roomUser, Trigger.stepX, Trigger.stepY);
            }
        }

        #endregion

        #region Pets

        /// <summary>The shortest and longest wait between a pet's decisions; it sits or lies as long.</summary>
        private const int petMinMilliseconds = 3000;
        private const int petMaxMilliseconds = 8000;
        /// <summary>How long a pet eats, drinks or plays.</summary>
        private const int petActionMilliseconds = 3000;
        /// <summary>How far a pet strolls at most on each axis.</summary>
        private const int petWalkSquares = 3;

        internal int petCount
        {
            get { lock (roomLock) return _Pets.Count; }
        }

        internal virtualPet getPet(int roomUID)
        {
            lock (roomLock)
            {
                virtualPet Pet;
                _Pets.TryGetValue(roomUID, out Pet);
                return Pet;
            }
        }

        /// <summary>Whether a pet may stand on the square: it is in the room, open or a rug, and free.</summary>
        private bool petSquare(int X, int Y)
        {
            return inRoom(X, Y) && (sqState[X, Y] == squareState.Open || sqState[X, Y] == squareState.Rug) && !unitOnSquare(X, Y);
        }

        /// <summary>
        /// Brings the nest's pet in as a unit: on its saved square, or beside the nest when it has
        /// none or that square is taken. Nothing when the nest has no pet or the room is full. It
        /// is shown under roomLock, so no status of it from the loop comes before it.
        /// </summary>
        internal void loadPet(floorItem Nest)
        {
            virtualPet Pet = petManager.loadPet(Nest.ID);
            if (Pet == null)
                return;
            lock (roomLock)
            {
                if (_Pets.Count >= petManager.maxPetsPerRoom)
                    return;
                int X = Pet.savedX, Y = Pet.savedY;
                for (int i = 0; i < 9 && !petSquare(X, Y); i++)
                {
                    X = Nest.X - 1 + i % 3;
                    Y = Nest.Y - 1 + i / 3;
                }
                if (!petSquare(X, Y))
                {
                    X = Nest.X;
                    Y = Nest.Y;
                }
                Pet.X = X;
                Pet.Y = Y;
                Pet.H = squareHeight(X, Y);
                Pet.Z1 = Pet.savedZ;
                Pet.Z2 = Pet.savedZ;
                Pet.roomUID = ++lastRoomUID;
                Pet.nextDecisionTick = Environment.TickCount;
                _Pets.Add(Pet.roomUID, Pet);
                sendData("@\\" + Pet.detailsString);
                sendData("@b" + Pet.statusString + Convert.ToChar(13));
            }
        }

        /// <summary>Stores the nest's pet and takes it out of the room.</summary>
        internal void removePet(int nestID)
        {
            virtualPet Removed = null;
            lock (roomLock)
            {
                foreach (virtualPet Pet in _Pets.Values)
                {
                    if (Pet.nestID == nestID)
                        Removed = Pet;
                }
                if (Removed == null)
                    return;
                _Pets.Remove(Removed.roomUID);
            }
            petManager.savePet(Removed);
            sendData("@]" + Removed.roomUID);
        }

        /// <summary>
        /// A pet's turn in the loop, under roomLock: its timed statuses run out; it steps a square
        /// towards its goal, or starts eating, drinking or playing once beside the item it went
        /// to; it is done at actionEndTick; else it decides at its nextDecisionTick.
        /// </summary>
        private void petCycle(virtualPet Pet, StringBuilder Statuses, List<virtualPet> Finished)
        {
            int Now = Environment.TickCount;
            bool Changed = Pet.removeExpiredStatuses(Now) | Pet.containsStatus("mv");
            Pet.removeStatus("mv");
            if (Pet.goalX != -1)
            {
                if (Pet.Action != petAction.None && Math.Abs(Pet.X - Pet.goalX) <= 1 && Math.Abs(Pet.Y - Pet.goalY) <= 1)
                {
                    Changed = true;
                    Pet.Z1 = Rotation.Calculate(Pet.X, Pet.Y, Pet.goalX, Pet.goalY);
                    Pet.Z2 = Pet.Z1;
                    Pet.addStatus(Pet.Action.ToString().ToLowerInvariant(), "", petActionMilliseconds);
                    Pet.actionEndTick = Now + petActionMilliseconds;
                    Pet.goalX = -1;
                    Pet.goalY = -1;
                }
                else
                {
                    Coord Next = gamePathfinder.getNextStep(Pet.X, Pet.Y, Pet.goalX, Pet.goalY);
                    if (!petSquare(Next.X, Next.Y))
                    {
                        Pet.goalX = -1;
                        Pet.goalY = -1;
                        Pet.Action = petAction.None;
                    }
                    else
                    {
                        Pet.Z1 = Rotation.Calculate(Pet.X, Pet.Y, Next.X, Next.Y);
                        Pet.Z2 = Pet.Z1;
                        double nextH = squareHeight(Next.X, Next.Y);
                        Pet.addStatus("mv", Next.X + "," + Next.Y + "," + virtualPet.formatHeight(nextH));
                        // As a user's, the status shows the square the pet leaves and the one it steps to.
                        Statuses.Append(Pet.statusString + Convert.ToChar(13));
                        Changed = false;
                        Pet.X = Next.X;
                        Pet.Y = Next.Y;
                        Pet.H = nextH;
                        if (Pet.X == Pet.goalX && Pet.Y == Pet.goalY)
                        {
                            Pet.goalX = -1;
                            Pet.goalY = -1;
                        }
                    }
                }
            }
            else if (Pet.Action != petAction.None)
            {
                if (Now - Pet.actionEndTick >= 0)
                    Finished.Add(Pet);
            }
            else if (Now - Pet.nextDecisionTick >= 0)
                Changed |= petDecide(Pet, Now);
            if (Changed)
                Statuses.Append(Pet.statusString + Convert.ToChar(13));
        }

        /// <summary>
        /// A hungry pet goes to food, a thirsty one to water, an unhappy one to a toy; else it
        /// strolls a few squares, sits or lies down. True when its status changed.
        /// </summary>
        private bool petDecide(virtualPet Pet, int Now)
        {
            int Wait = petRandom.Next(petMinMilliseconds, petMaxMilliseconds);
            Pet.nextDecisionTick = Now + Wait;
            // Happiness has Hunger's scale (maxHappiness is maxHunger), so it is low where hunger is.
            if (!(Pet.Hunger <= petManager.hungryAt && petGoTo(Pet, petAction.Eat))
                && !(Pet.Thirst <= petManager.thirstyAt && petGoTo(Pet, petAction.Drink))
                && !(Pet.Happiness <= petManager.hungryAt && petGoTo(Pet, petAction.Play)))
            {
                switch (petRandom.Next(3))
                {
                    case 0:
                        Pet.goalX = Pet.X + petRandom.Next(-petWalkSquares, petWalkSquares + 1);
                        Pet.goalY = Pet.Y + petRandom.Next(-petWalkSquares, petWalkSquares + 1);
                        break;
                    case 1:
                        Pet.addStatus("sit", virtualPet.formatHeight(Pet.H), Wait);
                        return true;
                    default:
                        Pet.addStatus("lay", virtualPet.formatHeight(Pet.H), Wait);
                        return true;
                }
            }
            bool Changed = Pet.containsStatus("sit") || Pet.containsStatus("lay");
            Pet.removeStatus("sit");
            Pet.removeStatus("lay");
            return Changed;
        }

        /// <summary>Sends the pet to the nearest item in the room that serves it for the action.</summary>
        private bool petGoTo(virtualPet Pet, petAction Action)
        {
            floorItem Nearest = null;
            int Distance = int.MaxValue;
            foreach (floorItem Item in floorItems.Values)
            {
                int itemDistance = Math.Max(Math.Abs(Item.X - Pet.X), Math.Abs(Item.Y - Pet.Y));
                if (itemDistance < Distance && petServes(Item, Pet, Action))
                {
                    Nearest = Item;
                    Distance = itemDistance;
                }
            }
            if (Nearest == null)
                return false;
            Pet.Action = Action;
            Pet.actionItemID = Nearest.ID;
            Pet.goalX = Nearest.X;
            Pet.goalY = Nearest.Y;
            return true;
        }

        /// <summary>
        /// Food that suits the pet and isn't used up, a water bowl that isn't empty, or a toy.
        /// </summary>
        private static bool petServes(floorItem Item, virtualPet Pet, petAction Action)
        {
            string Sprite = Item.Sprite;
            if (Action == petAction.Eat)
                return petManager.foodSuits(Sprite, Pet.Type) && (petManager.isSingleMeal(Sprite) || petManager.readState(Item.Var, 0) < petManager.emptyFoodBowl);
            if (Action == petAction.Drink)
                return petManager.isWaterBowl(Sprite) && petManager.readState(Item.Var, petManager.fullWaterBowl) > 0;
            return Action == petAction.Play && petManager.isToy(Sprite);
        }

        /// <summary>
        /// The pet is done with its item, if that still serves it: it has eaten, drunk or played
        /// now; a single meal is used up, other food counts its var up, a water bowl counts down.
        /// </summary>
        private void petFinished(virtualPet Pet)
        {
            petAction Action = Pet.Action;
            Pet.Action = petAction.None;
            floorItem Item = getFloorItem(Pet.actionItemID);
            if (Item == null || !petServes(Item, Pet, Action))
                return;

            if (Action == petAction.Eat)
                Pet.lastEat = petManager.Timestamp;
            else if (Action == petAction.Drink)
                Pet.lastDrink = petManager.Timestamp;
            else
                Pet.lastPlay = petManager.Timestamp;
            if (Action == petAction.Eat && petManager.isSingleMeal(Item.Sprite))
            {
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                {
                    dbClient.AddParamWithValue("id", Item.ID);
                    dbClient.runQuery("DELETE FROM furniture WHERE id = @id LIMIT 1");
                }
                removeItem(Item.ID);
            }
            else if (Action == petAction.Eat)
                setItemVar(Item.ID, (petManager.readState(Item.Var, 0) + 1).ToString());
            else if (Action == petAction.Drink)
                setItemVar(Item.ID, (petManager.readState(Item.Var, petManager.fullWaterBowl) - 1).ToString());
        }

        #endregion

        #region Sending

        /// <summary>Sends a packet to everyone in the room.</summary>
        internal void sendData(string Data)
        {
            foreach (virtualRoomUser roomUser in usersSnapshot())
                roomUser.User.sendData(Data);
        }

        private void sendDataExcept(virtualUser Except, string Data)
        {
            foreach (virtualRoomUser roomUser in usersSnapshot())
            {
                if (roomUser.User != Except)
                    roomUser.User.sendData(Data);
            }
        }

        #endregion
    }
}
