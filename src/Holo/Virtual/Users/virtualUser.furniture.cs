using System;
using System.Data;
using Holo.Managers;
using Holo.Virtual.Rooms.Items;
using Ion.Storage;

namespace Holo.Virtual.Users
{
    /// <summary>
    /// Buying from the catalogue, and placing, picking up and deleting furniture.
    /// </summary>
    public partial class virtualUser
    {
        /// <summary>
        /// Buys the item whose sprite is the first word of the code. Film adds film instead of
        /// an item; a camera adds film with it; a nest whose code ends in a pet code comes with
        /// that pet, written with the same client. Too few credits or an unknown item change nothing.
        /// </summary>
        private void purchaseItem(string Code, string Data)
        {
            string Sprite = Code.Split(' ')[0];
            int petType = petManager.isNest(Sprite) ? petManager.getPetType(Code) : -1;
            petManager.newPet Pet = null;
            if (petType != -1)
            {
                Pet = petManager.readPurchase(Data, petType, _Username);
                if (Pet == null)
                {
                    sendData("@d" + Encoding.encodeVL64(petManager.checkName(Data.Split(Convert.ToChar(2), Convert.ToChar(10))[0], _Username)));
                    return;
                }
            }

            bool Bought = false;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("sprite", Sprite);
                DataRow Item = dbClient.getRow("SELECT tid,price FROM catalogue_items WHERE name_cct = @sprite AND catalogue_id_page <> -1 LIMIT 1");
                if (Item.Table.Columns.Count == 0)
                {
                    sendData("BKDit artikel bestaat niet.");
                    return;
                }

                dbClient.AddParamWithValue("userid", userID);
                dbClient.AddParamWithValue("price", Item["price"]);
                if (dbClient.runQueryCount("UPDATE users SET credits = credits - @price WHERE id = @userid AND credits >= @price LIMIT 1") != 1)
                {
                    sendData("BKJe hebt niet genoeg credits.");
                    return;
                }

                if (cameraManager.isFilm(Sprite))
                    cameraManager.addFilm(userID, cameraManager.filmPerPurchase);
                else
                {
                    dbClient.AddParamWithValue("tid", Item["tid"]);
                    dbClient.AddParamWithValue("var", petManager.startVar(Sprite, ""));
                    int itemID = dbClient.insertAndGetID("INSERT INTO furniture (tid,ownerid,var) VALUES (@tid,@userid,@var)");
                    if (itemID <= 0 || (Pet != null && !petManager.createPet(dbClient, itemID, Pet)))
                    {
                        // Nothing or only the nest was written: undone, and the credits given back.
                        dbClient.ClearParams();
                        dbClient.AddParamWithValue("id", itemID);
                        dbClient.AddParamWithValue("userid", userID);
                        dbClient.AddParamWithValue("price", Item["price"]);
                        dbClient.runQuery("DELETE FROM furniture WHERE id = @id LIMIT 1");
                        dbClient.runQuery("UPDATE users SET credits = credits + @price WHERE id = @userid LIMIT 1");
                        sendData("BKDit artikel kon niet worden gekocht.");
                        return;
                    }
                    Bought = true;
                    if (Sprite == cameraManager.cameraSprite)
                        cameraManager.addFilm(userID, cameraManager.filmWithCamera);
                }
            }

            sendCredits();
            if (cameraManager.isFilm(Sprite) || Sprite == cameraManager.cameraSprite)
                sendFilm();
            if (Bought)
                refreshHand("new");
        }

        /// <summary>Whether the user is in a room that is his own.</summary>
        private bool ownsRoom
        {
            get { return Room != null && string.Equals(Room.Owner, _Username, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// The template of an item in the user's hand, or null.
        /// </summary>
        private catalogueManager.itemTemplate handItem(int itemID, out int templateID, out string Var)
        {
            templateID = 0;
            Var = "";
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("id", itemID);
                dbClient.AddParamWithValue("userid", userID);
                DataRow Item = dbClient.getRow("SELECT tid,var FROM furniture WHERE id = @id AND ownerid = @userid AND roomid = '0' LIMIT 1");
                if (Item.Table.Columns.Count == 0)
                    return null;
                templateID = Convert.ToInt32(Item["tid"]);
                Var = Convert.ToString(Item["var"]);
            }
            return catalogueManager.getTemplate(templateID);
        }

        /// <summary>
        /// Puts a floor item from the hand into the room; only in the user's own room. A nest
        /// brings its pet in; a room with the most pets refuses one more.
        /// </summary>
        private void placeFloorItem(int itemID, int X, int Y, int Rotation)
        {
            int templateID = 0;
            string Var = "";
            catalogueManager.itemTemplate Template = ownsRoom ? handItem(itemID, out templateID, out Var) : null;
            if (Template == null || Template.typeID != 1 || Rotation < 0 || Rotation > 7 || !Room.canPlaceItem(templateID, X, Y, Rotation))
                return;
            if (petManager.isNest(Template.Sprite) && Room.petCount >= petManager.maxPetsPerRoom)
            {
                sendData("BK" + petManager.roomFullText);
                return;
            }

            double H = Room.squareHeight(X, Y);
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("id", itemID);
                dbClient.AddParamWithValue("roomid", Room.roomID);
                dbClient.AddParamWithValue("x", X);
                dbClient.AddParamWithValue("y", Y);
                dbClient.AddParamWithValue("z", Rotation);
                dbClient.AddParamWithValue("h", H);
                if (dbClient.runQueryCount("UPDATE furniture SET roomid = @roomid,x = @x,y = @y,z = @z,h = @h WHERE id = @id AND roomid = '0' LIMIT 1") != 1)
                    return;
            }
            floorItem Item = new floorItem(itemID, templateID, X, Y, Rotation, H, Var);
            Room.placeFloorItem(Item);
            if (petManager.isNest(Template.Sprite))
                Room.loadPet(Item);
            refreshHand("update");
        }

        /// <summary>
        /// Hangs a wall item from the hand in the room; only in the user's own room.
        /// </summary>
        private void placeWallItem(int itemID, string Position)
        {
            int templateID = 0;
            string Var = "";
            catalogueManager.itemTemplate Template = ownsRoom ? handItem(itemID, out templateID, out Var) : null;
            if (Template == null || Template.typeID != 2 || Position.Length == 0)
                return;

            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("id", itemID);
                dbClient.AddParamWithValue("roomid", Room.roomID);
                dbClient.AddParamWithValue("wallpos", Position);
                if (dbClient.runQueryCount("UPDATE furniture SET roomid = @roomid,wallpos = @wallpos WHERE id = @id AND roomid = '0' LIMIT 1") != 1)
                    return;
            }
            if (moodlightManager.isMoodlight(Template.Sprite))
                moodlightManager.setRoom(itemID, Room.roomID);
            Room.placeWallItem(new wallItem(itemID, templateID, Position, Var));
            refreshHand("update");
        }

        /// <summary>
        /// Picks an item up into its owner's hand; only in the user's own room. A sound machine
        /// or jukebox loses its playlist; a nest's pet is stored and leaves.
        /// </summary>
        private void pickUpItem(int itemID)
        {
            if (!ownsRoom)
                return;
            floorItem Floor = Room.getFloorItem(itemID);
            if (Floor == null && Room.getWallItem(itemID) == null)
                return;

            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("id", itemID);
                dbClient.AddParamWithValue("roomid", Room.roomID);
                if (dbClient.runQueryCount("UPDATE furniture SET roomid = '0' WHERE id = @id AND roomid = @roomid LIMIT 1") != 1)
                    return;
            }
            Room.removeItem(itemID);
            if (Floor != null && soundMachineManager.isSoundFurni(Floor.Sprite))
                soundMachineManager.clearPlaylist(itemID);
            if (Floor != null && petManager.isNest(Floor.Sprite))
                Room.removePet(itemID);
            refreshHand("update");
        }

        /// <summary>
        /// Deletes an item from the hand; a photo loses its picture, a mood lamp its presets.
        /// </summary>
        private void deleteItem(int itemID)
        {
            int templateID;
            string Var;
            catalogueManager.itemTemplate Template = handItem(itemID, out templateID, out Var);
            if (Template == null)
                return;

            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("id", itemID);
                if (dbClient.runQueryCount("DELETE FROM furniture WHERE id = @id AND roomid = '0' LIMIT 1") != 1)
                    return;
            }
            if (Template.Sprite == cameraManager.photoSprite)
                cameraManager.deletePhoto(itemID);
            else if (moodlightManager.isMoodlight(Template.Sprite))
                moodlightManager.deletePresets(itemID);
            refreshHand("update");
        }
    }
}
