using System;
using System.Data;
using System.Text;
using Holo.Managers;
using Holo.Source.GameConnectionSystem;
using Holo.Virtual.Rooms;
using Holo.Virtual.Rooms.Games;
using Ion.Storage;

namespace Holo.Virtual.Users
{
    /// <summary>
    /// A connected game client and, once logged in, its user. Every packet is read here with a
    /// clientPacketReader and handed to the part of the user it is for.
    /// </summary>
    public partial class virtualUser
    {
        private readonly gameConnection Connection;

        internal readonly string IP;
        internal int userID;
        internal string _Username;
        internal string _Figure;
        internal string _Sex;
        internal string _Mission;
        internal string _consoleMission;
        internal int _Tickets;
        internal bool _clubMember;
        internal bool _isLoggedIn;

        internal virtualRoom Room;
        internal virtualRoomUser roomUser;
        internal Game observingGame;
        internal gamePlayer gamePlayer;

        internal virtualUser(gameConnection Connection)
        {
            this.Connection = Connection;
            this.IP = Connection.IP;
        }

        #region Packets

        /// <summary>
        /// Handles one client packet: a two-character header and its content. Before login only
        /// the login packet is taken. A malformed packet closes the connection.
        /// </summary>
        internal void processPacket(string Packet)
        {
            try
            {
                clientPacketReader Reader = new clientPacketReader(Packet);
                string Header = Packet.Substring(0, 2);
                if (!_isLoggedIn)
                {
                    if (Header == "@A")
                        login(Reader.readString(), Reader.readString());
                    return;
                }

                switch (Header)
                {
                    case "@H": // hand
                        refreshHand(Reader.readString());
                        break;
                    case "@P": // buy from the catalogue
                        purchaseItem(Reader.readString(), Reader.readString());
                        break;
                    case "@J": // place a floor item
                        placeFloorItem(Reader.readVL64(), Reader.readVL64(), Reader.readVL64(), Reader.readVL64());
                        break;
                    case "@K": // hang a wall item
                        placeWallItem(Reader.readVL64(), Reader.readString());
                        break;
                    case "@N": // pick an item up
                        pickUpItem(Reader.readVL64());
                        break;
                    case "@O": // delete an item from the hand
                        deleteItem(Reader.readVL64());
                        break;

                    case "@R": // enter a room
                        enterRoom(Reader.readVL64());
                        break;
                    case "@W": // walk
                        walkTo(Reader.readVL64(), Reader.readVL64());
                        break;
                    case "@V": // turn the head
                        lookTo(Reader.readVL64(), Reader.readVL64());
                        break;
                    case "@Q": // leave the room
                        leaveRoom();
                        break;
                    case "DA": // a move on the Wobble Squabble beam
                        wobbleSquabbleMove(Reader.readString());
                        break;

                    case "AA": case "AB": case "AC": case "AD": case "AE": case "AF":
                        messengerPacket(Header, Reader);
                        break;
                    case "AG": case "AH":
                        clubPacket(Header, Reader);
                        break;
                    case "AI": case "AJ": case "AK":
                        moodlightPacket(Header, Reader);
                        break;
                    case "AM": case "AN":
                        petPacket(Header, Reader);
                        break;
                    case "BA": case "BB": case "BC": case "BD": case "BE": case "BF": case "BG":
                    case "BH": case "BI": case "BJ": case "BL": case "BM": case "BN": case "BO":
                        soundMachinePacket(Header, Reader);
                        break;
                    case "CA": case "CB": case "CC": case "CD": case "CE": case "CF": case "CG": case "CH":
                    case "CI": case "CJ": case "CK": case "CL": case "CM": case "CN": case "CO":
                        gamePacket(Header, Reader);
                        break;
                    case "EA":
                        staffPacket(Header, Reader);
                        break;
                }
            }
            catch (malformedPacketException e)
            {
                Out.WriteError("Malformed packet from " + IP + ": " + e.Message);
                Disconnect();
            }
            catch (Exception e)
            {
                Out.WriteError("Packet " + Packet.Substring(0, Math.Min(2, Packet.Length)) + " of user " + _Username + ": " + e);
            }
        }

        internal void sendData(string Data)
        {
            Connection.sendData(Data);
        }

        #endregion

        #region Login and logout

        /// <summary>
        /// The name and password must match a user, as the camera's login checks them. A wrong
        /// pair is answered with a message and the connection is closed.
        /// </summary>
        private void login(string Name, string Password)
        {
            DataRow Row;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("name", Name);
                dbClient.AddParamWithValue("password", Password);
                Row = dbClient.getRow("SELECT id,name,figure,sex,mission,consolemission,tickets FROM users WHERE name = @name AND password = @password LIMIT 1");
                if (Row.Table.Columns.Count > 0)
                {
                    dbClient.AddParamWithValue("userid", Row["id"]);
                    dbClient.AddParamWithValue("lastvisit", DateTime.Now.ToString("dd-MM-yyyy HH:mm"));
                    dbClient.runQuery("UPDATE users SET lastvisit = @lastvisit WHERE id = @userid LIMIT 1");
                }
            }

            if (Row.Table.Columns.Count == 0)
            {
                sendData("BKVerkeerde naam of wachtwoord.");
                Disconnect();
                return;
            }

            userID = Convert.ToInt32(Row["id"]);
            _Username = Convert.ToString(Row["name"]);
            _Figure = Convert.ToString(Row["figure"]);
            _Sex = Convert.ToString(Row["sex"]);
            _Mission = Convert.ToString(Row["mission"]);
            _consoleMission = Convert.ToString(Row["consolemission"]);
            _isLoggedIn = true;
            userManager.addUser(userID, this);
            messengerLogin();
            Out.WriteLine("User " + _Username + " logged in from " + IP + ".", Out.logFlags.ImportantAction);

            sendData("@C");
            sendCredits();
            sendTickets(Convert.ToInt32(Row["tickets"]));
            sendFilm();
            clubLogin();
        }

        /// <summary>
        /// Closes the connection; Disconnected follows.
        /// </summary>
        internal void Disconnect()
        {
            Connection.Close();
        }

        /// <summary>
        /// Called once when the connection has closed.
        /// </summary>
        internal void Disconnected()
        {
            if (!_isLoggedIn)
                return;
            _isLoggedIn = false;
            leaveGames();
            leaveRoom();
            userManager.removeUser(userID, this);
            messengerLogout();
            Out.WriteLine("User " + _Username + " logged out.", Out.logFlags.ImportantAction);
        }

        #endregion

        #region Credits, tickets, film and hand

        /// <summary>
        /// Sends the credits the database holds.
        /// </summary>
        internal void sendCredits()
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                sendData("@F" + Encoding.encodeVL64(dbClient.getInt("SELECT credits FROM users WHERE id = @userid LIMIT 1")));
            }
        }

        /// <summary>
        /// Keeps and sends a new ticket balance.
        /// </summary>
        internal void sendTickets(int Tickets)
        {
            _Tickets = Tickets;
            sendData("A|" + Encoding.encodeVL64(Tickets));
        }

        internal void sendFilm()
        {
            sendData("A}" + Encoding.encodeVL64(cameraManager.getFilm(userID)));
        }

        /// <summary>
        /// Sends the hand: the user's furniture that stands in no room (roomid 0), each with its
        /// ID, sprite, var and whether it is a floor (1) or a wall item (2). A song disk shows
        /// its stripped var.
        /// </summary>
        internal void refreshHand(string Mode)
        {
            DataTable Items;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                Items = dbClient.getTable("SELECT id,tid,var FROM furniture WHERE ownerid = @userid AND roomid = '0' ORDER BY id ASC");
            }

            StringBuilder Hand = new StringBuilder("BL" + Mode + Convert.ToChar(2) + Encoding.encodeVL64(Items.Rows.Count));
            foreach (DataRow Item in Items.Rows)
            {
                int itemID = Convert.ToInt32(Item["id"]);
                catalogueManager.itemTemplate Template = catalogueManager.getTemplate(Convert.ToInt32(Item["tid"]));
                string Var = Convert.ToString(Item["var"]);
                if (soundMachineManager.isSongDisk(Template.Sprite))
                    Var = soundMachineManager.stripExtra(itemID, Var);
                Hand.Append(Encoding.encodeVL64(itemID) + Template.Sprite + Convert.ToChar(2) + Var + Convert.ToChar(2) + Encoding.encodeVL64(Template.typeID));
            }
            sendData(Hand.ToString());
        }

        #endregion
    }
}
