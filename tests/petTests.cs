/*
 * Tests pets against a live server. Helpers write rooms, furniture and pets straight into the
 * database; the tests then log in, enter the room, and check both the packets and the rows the
 * server leaves behind. A cat is created with petManager.createPet on a nest item, then placed on
 * a square and made needy by moving one of its last_ columns back a day. Pet state is read from
 * the database only after logOut, which waits until the user manager holds no users.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Holo.Managers;
using Holo.Source.GameConnectionSystem;
using Ion.Storage;
using Xunit;

namespace Holo.Tests
{
    [Collection("server")]
    public class petTests
    {
        /// <summary>A new room of marco's, free of other tests' items.</summary>
        private static int newRoom()
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                return dbClient.insertAndGetID("INSERT INTO rooms (name,owner,model) VALUES ('Dierenkamer','marco','model_a')");
        }

        /// <summary>An item of marco's in the room (0: in his hand) at X,Y.</summary>
        private static int addItem(int roomID, string Sprite, int X, int Y, string Var)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("sprite", Sprite);
                dbClient.AddParamWithValue("roomid", roomID);
                dbClient.AddParamWithValue("x", X);
                dbClient.AddParamWithValue("y", Y);
                dbClient.AddParamWithValue("var", Var);
                // The tid comes from the first catalogue item with that name_cct. A roomid of 0
                // leaves the item in marco's hand.
                return dbClient.insertAndGetID("INSERT INTO furniture (tid,ownerid,roomid,x,y,var) VALUES ((SELECT tid FROM catalogue_items WHERE name_cct = @sprite LIMIT 1),(SELECT id FROM users WHERE name = 'marco'),@roomid,@x,@y,@var)");
            }
        }

        /// <summary>A nest with a cat saved on petX,petY whose need (a last_ column) was met a day ago.</summary>
        private static int addCat(int roomID, string Name, int X, int Y, int petX, int petY, string Need)
        {
            int nestID = addItem(roomID, "nest", X, Y, "");
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                Assert.True(petManager.createPet(dbClient, nestID, new petManager.newPet { Name = Name, Type = 1, Race = 0, Colour = "FF8800" }));
                dbClient.AddParamWithValue("x", petX);
                dbClient.AddParamWithValue("y", petY);
                // Need names the column to move back. For "last_eat" the update gains ",last_eat =
                // last_eat - 86400", which is one day in seconds. An empty Need only sets the
                // square.
                dbClient.runQuery("UPDATE furniture_pets SET x = @x,y = @y" + (Need == "" ? "" : "," + Need + " = " + Need + " - 86400") + " WHERE id = @id");
            }
            return nestID;
        }

        /// <summary>Closes the client and waits until the server has let all users go (and stored the pets).</summary>
        private static void logOut(testClient Client)
        {
            Client.Dispose();
            // Polls at most 40 times at 100 ms, about four seconds, and carries on even if users
            // remain.
            for (int i = 0; i < 40 && userManager.getUsersSnapshot().Count > 0; i++)
                Thread.Sleep(100);
        }

        /// <summary>Every VL64 of a packet's content.</summary>
        private static List<int> numbers(string Content)
        {
            // The reader skips a header position, so two placeholder characters go in front. VL64
            // values are then read until nothing remains.
            clientPacketReader Reader = new clientPacketReader("__" + Content);
            List<int> Numbers = new List<int>();
            while (Reader.Remaining > 0)
                Numbers.Add(Reader.readVL64());
            return Numbers;
        }

        [Fact]
        public void aPlacedNestBringsItsCatThatTellsItsInfoAndSpeaksAndLeavesWithTheNest()
        {
            furnitureTests.setCredits("marco", 100);
            int roomID = newRoom();
            using (testClient Marco = testClient.login("marco", "marco123"))
            {
                // This first order differs from the accepted one in its name and in its colour
                // having no #. It is answered by @d carrying 3.
                Marco.send("@P", "nest pet1", "Kit Kat" + (char)2 + "7" + (char)2 + "ff8800");
                Assert.Equal(3, furnitureTests.VL64(Marco.waitFor("@d")));
                Marco.send("@P", "nest pet1", "Minoes" + (char)2 + "7" + (char)2 + "#ff8800");
                int nestID = furnitureTests.handItemID(Marco.waitFor("BLnew"), "nest");
                Marco.send("@R", roomID);
                Marco.waitFor("@b");

                // The cat has no square yet: it comes in on the first free square beside the nest.
                Marco.send("@J", nestID, 5, 7, 0);
                string Units = Marco.waitFor("@\\");
                string catID = roomTests.unitID(Units, "Minoes");
                // The nest is at 5,7 and the cat appears on 4,6, diagonally beside it. Its figure
                // line carries the ordered 7 as 007 and the colour in upper case.
                Assert.Contains("f:1 007 FF8800" + (char)13 + "l:4 6 0", Units);
                Assert.StartsWith(catID + " 4,6,0,2,2/", roomTests.nextStatus(Marco, catID));

                Marco.send("AM", int.Parse(catID));
                // Only the first five VL64 values of the info packet are checked, and the first of
                // them is the cat's ID.
                Assert.Equal(new[] { int.Parse(catID), 0, 6, 3, 6 }, numbers(Marco.waitFor("Ep")).GetRange(0, 5));
                Marco.send("AN", int.Parse(catID));
                string Said = Marco.waitFor("@X");
                // Any of the four sayings passes. Each is sent as the cat's VL64 ID, then the
                // text, then a char 2.
                Assert.Contains(Said, new[] { "Miauw!", "Prrr... prrr...", "*spint*", "Mauw?" }.Select(Saying => Encoding.encodeVL64(int.Parse(catID)) + Saying + (char)2));

                Marco.send("@N", nestID);
                // Picking the nest up removes the cat's unit, and @] carries that unit's ID.
                Assert.Equal(catID, Marco.waitFor("@]"));
                logOut(Marco);
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                {
                    dbClient.AddParamWithValue("id", nestID);
                    // A stored x above 0 shows the cat's square was saved when marco left.
                    Assert.True(dbClient.getInt("SELECT x FROM furniture_pets WHERE id = @id") > 0);
                }
            }
        }

        [Fact]
        public void hungryAndThirstyCatsGoToWhatSuitsThemAndTheRoomStoresThemWhenItUnloads()
        {
            int roomID = newRoom();
            // Beside each cat stands what doesn't serve it: dog food, an empty bowl, an empty water bowl.
            int hungryNest = addCat(roomID, "Hongerig", 1, 10, 2, 7, "last_eat");
            addItem(roomID, "petfood1", 1, 7, "");
            int catFood = addItem(roomID, "petfood2", 2, 5, "");
            addCat(roomID, "Snoeper", 10, 10, 9, 7, "last_eat");
            addItem(roomID, "petfood3", 10, 7, "4");
            int Bowl = addItem(roomID, "petfood3", 9, 9, "0");
            addCat(roomID, "Dorstig", 10, 1, 6, 2, "last_drink");
            addItem(roomID, "waterbowl", 5, 2, "0");
            int waterBowl = addItem(roomID, "waterbowl", 8, 2, "5");
            int playfulNest = addCat(roomID, "Speels", 3, 10, 5, 9, "last_play");
            addItem(roomID, "toy1", 6, 9, "");

            using (testClient Marco = testClient.login("marco", "marco123"))
            {
                Marco.send("@R", roomID);
                string hungryID = roomTests.unitID(Marco.waitFor("@\\"), "Hongerig");
                // The single meal is used up, the bowl counts up, the water bowl down: item ID and var.
                List<string> Changes = new List<string>();
                // Waits for three item changes, up to 15 s each, in whatever order the cats reach
                // their items. Other packets arriving in between are passed over.
                for (int i = 0; i < 3; i++)
                    Changes.Add(Marco.waitFor(Packet => Packet.StartsWith("A^") || Packet.StartsWith("A_"), 15000));
                Assert.Contains("A^" + catFood, Changes);
                Assert.Contains(Changes, Change => Change.StartsWith("A_" + Bowl + (char)2) && Change.EndsWith("H1" + (char)2));
                Assert.Contains(Changes, Change => Change.StartsWith("A_" + waterBowl + (char)2) && Change.EndsWith("H4" + (char)2));

                Marco.send("AM", int.Parse(hungryID));
                // After eating, the hungry cat's third info value is 6, the same as a new cat's
                // value in the first test.
                Assert.Equal(6, numbers(Marco.waitFor("Ep"))[2]);
                logOut(Marco);
            }

            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("hungry", hungryNest);
                dbClient.AddParamWithValue("playful", playfulNest);
                // addCat had moved last_eat and last_play back a day. So both rows falling within
                // the last 60 seconds means the hungry cat ate, the playful cat played, and the
                // room wrote both down when it unloaded.
                dbClient.AddParamWithValue("since", petManager.Timestamp - 60);
                Assert.Equal(2, dbClient.getInt("SELECT COUNT(*) FROM furniture_pets WHERE (id = @hungry AND last_eat > @since) OR (id = @playful AND last_play > @since)"));
            }
        }

        [Fact]
        public void aRoomWithTheMostPetsRefusesAnotherNest()
        {
            int roomID = newRoom();
            // Puts maxPetsPerRoom nests on row 10, at x 1, 2, 3 and so on, plus one more nest in
            // the hand.
            for (int i = 0; i < petManager.maxPetsPerRoom; i++)
                addCat(roomID, "Poes" + i, 1 + i, 10, -1, -1, "");
            int handNest = addCat(0, "Over", 0, 0, -1, -1, "");

            using (testClient Marco = testClient.login("marco", "marco123"))
            {
                Marco.send("@R", roomID);
                // Counting the "f:" splits gives one figure per pet plus one further unit, which
                // makes maxPetsPerRoom + 1.
                Assert.Equal(petManager.maxPetsPerRoom + 1, Marco.waitFor("@\\").Split(new[] { "f:" }, StringSplitOptions.None).Length - 1);
                Marco.send("@J", handNest, 5, 7, 0);
                // Placing the extra nest is refused with roomFullText, and no A] follows within
                // 500 ms.
                Assert.Equal(petManager.roomFullText, Marco.waitFor("BK"));
                Assert.False(Marco.receives("A]", 500));
                logOut(Marco);
            }
        }
    }
}
