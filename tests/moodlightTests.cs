/*
 * Tests the wall lamp (roomdimmer) with two logged-in clients. hangLamp buys and hangs a lamp in
 * room 1 for the owner. The tests then send preset and toggle packets from the owner and from
 * another user, and read the lamp's var out of the AU packets the other user receives. Every test
 * calls hangLamp first, because it clears all roomdimmers from the furniture table and leaves the
 * owner standing in room 1.
 */
using Holo.Managers;
using Ion.Storage;
using Xunit;

namespace Holo.Tests
{
    [Collection("server")]
    public class moodlightTests
    {
        /// <summary>Marco, in his room 1 with no other lamp, buys a lamp and hangs it; its ID.</summary>
        private static int hangLamp(testClient Marco)
        {
            // Deletes every placed roomdimmer in any room, matched through its catalogue tid, so
            // the lamp bought here is the only one left.
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                dbClient.runQuery("DELETE furniture FROM furniture JOIN catalogue_items ON catalogue_items.tid = furniture.tid WHERE name_cct = 'roomdimmer'");
            // Sets enough credits for the purchase, however much earlier tests spent.
            furnitureTests.setCredits("marco", 100);
            Marco.send("@R", 1);
            Marco.waitFor("@b");
            Marco.send("@P", "roomdimmer", "");
            int lampID = furnitureTests.handItemID(Marco.waitFor("BLnew"), "roomdimmer");
            // Hangs the lamp from the hand at a wall position, then waits for AS before handing
            // back the ID.
            Marco.send("@K", lampID, ":w=3,2 l=5,30 r");
            Marco.waitFor("AS");
            return lampID;
        }

        private static string lampVar(testClient Client)
        {
            string Item = Client.waitFor("AU");
            // The var is the last tab-separated field of the AU content. A content ending in a tab
            // and "2,2,2,#E19E23,200" yields exactly that string.
            return Item.Substring(Item.LastIndexOf((char)9) + 1);
        }

        [Fact]
        public void theOwnerSavesAPresetAndEveryoneSeesTheLamp()
        {
            using (testClient Marco = testClient.login("marco", "marco123"))
            using (testClient Lisa = testClient.login("lisa", "lisa123"))
            {
                hangLamp(Marco);
                Lisa.send("@R", 1);
                Lisa.waitFor("@b");

                Marco.send("AI");
                // These are one preset's fields as EY repeats them. The expected packet is the
                // preset count 3, then the current preset 1, then presets 1, 2 and 3, each
                // followed by these same fields.
                string Default = Encoding.encodeVL64(1) + "000000" + (char)2 + Encoding.encodeVL64(255);
                Assert.Equal(Encoding.encodeVL64(3) + Encoding.encodeVL64(1) + Encoding.encodeVL64(1) + Default
                    + Encoding.encodeVL64(2) + Default + Encoding.encodeVL64(3) + Default, Marco.waitFor("EY"));

                // Saves preset 2, and the colour comes back uppercased in the var. Each AK then
                // flips only the first field, from 2 to 1 and back to 2.
                Marco.send("AJ", 2, 2, "#e19e23", 200);
                Assert.Equal("2,2,2,#E19E23,200", lampVar(Lisa));
                Marco.send("AK");
                Assert.Equal("1,2,2,#E19E23,200", lampVar(Lisa));
                Marco.send("AK");
                Assert.Equal("2,2,2,#E19E23,200", lampVar(Lisa));
            }
        }

        [Fact]
        public void aWeakPresetOrAnotherUserChangesNothingAndACorruptLampGoesOn()
        {
            using (testClient Marco = testClient.login("marco", "marco123"))
            using (testClient Lisa = testClient.login("lisa", "lisa123"))
            {
                int lampID = hangLamp(Marco);
                Lisa.send("@R", 1);
                Lisa.waitFor("@b");

                Marco.send("AJ", 2, 2, "#e19e23", 20);
                Lisa.send("AI");
                Lisa.send("AK");
                // The weak preset, Lisa's AI and Lisa's AK must all produce nothing: the owner
                // gets no AU within 500 ms and Lisa gets no EY within 100 ms.
                Assert.False(Marco.receives("AU", 500));
                Assert.False(Lisa.receives("EY", 100));

                // The lamp hangs with an empty var: it is switched on with its stored preset 1.
                Marco.send("AK");
                Assert.Equal("2,1,1,#000000,255", lampVar(Lisa));
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                {
                    dbClient.AddParamWithValue("id", lampID);
                    Assert.Equal("2,1,1,#000000,255", dbClient.getTable("SELECT var FROM furniture WHERE id = @id").Rows[0][0]);
                }
            }
        }
    }
}
