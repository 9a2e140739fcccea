/*
 * Checks buying, placing, picking up and deleting furniture through the game protocol, and
 * compares the results with the hand packets and the database. setCredits fixes a user's balance
 * before login. VL64 and handItemID parse the packet contents that the tests wait for. Other test
 * classes reuse these helpers.
 */
using System;
using Holo.Managers;
using Holo.Source.GameConnectionSystem;
using Ion.Storage;
using Xunit;

namespace Holo.Tests
{
    [Collection("server")]
    public class furnitureTests
    {
        internal static void setCredits(string Name, int Credits)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("name", Name);
                dbClient.AddParamWithValue("credits", Credits);
                dbClient.runQuery("UPDATE users SET credits = @credits WHERE name = @name");
            }
        }

        internal static int VL64(string Content)
        {
            // clientPacketReader starts reading after a two-character header, so two characters
            // are put in front of the bare content.
            return new clientPacketReader("__" + Content).readVL64();
        }

        /// <summary>The ID of the last item with that sprite in a hand packet.</summary>
        internal static int handItemID(string Hand, string Sprite)
        {
            // The item list begins after the first 0x02.
            clientPacketReader Reader = new clientPacketReader("__" + Hand.Substring(Hand.IndexOf((char)2) + 1));
            int Found = 0;
            // The list starts with an item count, and each item starts with a VL64 ID.
            for (int Count = Reader.readVL64(); Count > 0; Count--)
            {
                int ID = Reader.readVL64();
                // Splits off only the first two fields: field 0 is the sprite, and field 2 holds
                // the rest of the item and the items after it, so each item needs at least two
                // 0x02 separators.
                string[] Fields = Reader.readRest().Split(new[] { (char)2 }, 3);
                if (Fields[0] == Sprite)
                    Found = ID;
                Reader = new clientPacketReader("__" + Fields[2]);
                // Skips one VL64 after the second field, and parsing continues with whatever
                // follows it.
                Reader.readVL64();
                Reader = new clientPacketReader("__" + Reader.readRest());
            }
            return Found;
        }

        [Fact]
        public void buyPlaceAndPickUpAChair()
        {
            setCredits("marco", 100);
            using (testClient Marco = testClient.login("marco", "marco123"))
            {
                Marco.send("@R", 1);
                Marco.waitFor("@b");
                Marco.send("@P", "chair_plasto", "");
                // 100 credits drop to 97, so a chair costs 3.
                Assert.Equal(97, VL64(Marco.waitFor("@F")));
                int chairID = handItemID(Marco.waitFor("BLnew"), "chair_plasto");
                Assert.True(chairID > 0);

                // Places the item at 9,9 with a final value of 0; afterwards the hand no longer
                // holds it.
                Marco.send("@J", chairID, 9, 9, 0);
                Assert.StartsWith(chairID + "" + (char)2 + "chair_plasto" + (char)2, Marco.waitFor("A]"));
                Assert.Equal(0, handItemID(Marco.waitFor("BL"), "chair_plasto"));

                // Picking it up returns the item's ID and puts it back in the hand.
                Marco.send("@N", chairID);
                Assert.Equal(chairID.ToString(), Marco.waitFor("A^"));
                Assert.Equal(chairID, handItemID(Marco.waitFor("BL"), "chair_plasto"));
            }
        }

        [Fact]
        public void tooFewCreditsOrAnUnknownItemChangeNothing()
        {
            // 2 credits are fewer than the chair's 3.
            setCredits("tom", 2);
            using (testClient Tom = testClient.login("tom", "tom123"))
            {
                Tom.send("@P", "chair_plasto", "");
                Assert.Equal("Je hebt niet genoeg credits.", Tom.waitFor("BK"));
                // "photo" cannot be bought, so it is reported as a missing item.
                Tom.send("@P", "photo", "");
                Assert.Equal("Dit artikel bestaat niet.", Tom.waitFor("BK"));
                Tom.send("@P", "film", "");
                Tom.waitFor("BK");
                // None of the three attempts sends a credit update, and the database still shows
                // 2.
                Assert.False(Tom.receives("@F", 300));
            }
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                Assert.Equal(2, dbClient.getInt("SELECT credits FROM users WHERE name = 'tom'"));
        }

        [Fact]
        public void filmAndCameraAddFilm()
        {
            setCredits("lisa", 100);
            using (testClient Lisa = testClient.login("lisa", "lisa123"))
            {
                int Film = VL64(Lisa.waitFor("A}"));
                Lisa.send("@P", "film", "");
                // Film buys add filmPerPurchase to the count reported at login; a camera adds
                // filmWithCamera and also puts a camera in the hand.
                Assert.Equal(Film + cameraManager.filmPerPurchase, VL64(Lisa.waitFor("A}")));
                Lisa.send("@P", "camera", "");
                Assert.Equal(Film + cameraManager.filmPerPurchase + cameraManager.filmWithCamera, VL64(Lisa.waitFor("A}")));
                Assert.True(handItemID(Lisa.waitFor("BLnew"), "camera") > 0);
            }
        }

        [Fact]
        public void onlyTheOwnerPlacesAndAWallItemHangs()
        {
            setCredits("lisa", 100);
            setCredits("marco", 100);
            using (testClient Marco = testClient.login("marco", "marco123"))
            using (testClient Lisa = testClient.login("lisa", "lisa123"))
            {
                Lisa.send("@P", "poster", "");
                int lisaPoster = handItemID(Lisa.waitFor("BLnew"), "poster");
                Lisa.send("@R", 1);
                Lisa.waitFor("@b");
                Lisa.send("@K", lisaPoster, ":w=3,2 l=5,30 r");
                // Hanging the poster in room 1 gives no wall-item packet for this user, while the
                // same request from the other user is shown to both users in the room.
                Assert.False(Lisa.receives("AS", 500));

                Marco.send("@P", "poster", "");
                int marcoPoster = handItemID(Marco.waitFor("BLnew"), "poster");
                Marco.send("@R", 1);
                Marco.send("@K", marcoPoster, ":w=3,2 l=5,30 r");
                Assert.StartsWith(marcoPoster + "" + (char)9 + "poster" + (char)9, Lisa.waitFor("AS"));
            }
        }

        [Fact]
        public void deletingAPhotoDeletesItsPicture()
        {
            using (testClient Tom = testClient.login("tom", "tom123"))
            {
                int tomID;
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                {
                    tomID = dbClient.getInt("SELECT id FROM users WHERE name = 'tom'");
                    // Gives the user film, because savePhoto is called directly here and not
                    // through the camera.
                    dbClient.runQuery("UPDATE users SET film = 1 WHERE name = 'tom'");
                }
                // The checksum 6 is the byte sum of {1,2,3}.
                int photoID = cameraManager.savePhoto(tomID, new byte[] { 1, 2, 3 }, 6, "");
                Assert.True(photoID > 0);
                Tom.send("@O", photoID);
                // After @O the photo is gone from the hand update and its picture row is gone from
                // items_photos.
                Assert.Equal(0, handItemID(Tom.waitFor("BLupdate"), "photo"));
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                {
                    dbClient.AddParamWithValue("id", photoID);
                    Assert.False(dbClient.findsResult("SELECT photo_id FROM items_photos WHERE photo_id = @id"));
                }
            }
        }
    }
}
