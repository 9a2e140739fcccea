/*
 * Checks club membership: buying a month, refusals, and the gifts handed out at login. setClub
 * puts a user into a known club state directly in the database before each login. status builds
 * the exact @G payload the tests compare against.
 */
using Holo.Managers;
using Ion.Storage;
using Xunit;

namespace Holo.Tests
{
    [Collection("server")]
    public class clubTests
    {
        /// <summary>
        /// Gives the user no club row and an empty hand; a Member has two months bought, ten days
        /// left, one gift received and one due, and the next one a minute ago.
        /// </summary>
        private static void setClub(string Name, bool Member)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("name", Name);
                // The LEFT JOINs let one DELETE clear the user's club row and furniture even when
                // either is missing.
                dbClient.runQuery("DELETE users_club, furniture FROM users LEFT JOIN users_club ON users_club.userid = users.id LEFT JOIN furniture ON furniture.ownerid = users.id WHERE users.name = @name");
                // 864000 seconds is 10 × 86400, ten days from now.
                dbClient.AddParamWithValue("expires", clubManager.Now() + 864000);
                dbClient.AddParamWithValue("total", 2 * clubManager.monthSeconds);
                // Set a minute in the past, so the next gift is already due when the user logs in.
                dbClient.AddParamWithValue("next", clubManager.Now() - 60);
                if (Member)
                    dbClient.runQuery("INSERT INTO users_club (userid,club_expires,club_total,gifts_due,gift_next,gifts_received) SELECT id,@expires,@total,1,@next,1 FROM users WHERE name = @name");
            }
        }

        private static string status(int Days, int Elapsed, int Prepaid, int Flag)
        {
            // The expected payload is the product name, a 0x02 separator, and four VL64 numbers in
            // this fixed order.
            return clubManager.Product + (char)2 + Encoding.encodeVL64(Days) + Encoding.encodeVL64(Elapsed) + Encoding.encodeVL64(Prepaid) + Encoding.encodeVL64(Flag);
        }

        [Fact]
        public void buyingAMonthGivesThirtyOneDaysAndTheSofa()
        {
            setClub("tom", false);
            furnitureTests.setCredits("tom", 100);
            using (testClient Tom = testClient.login("tom", "tom123"))
            {
                Tom.send("AG");
                // A user with no club row reports zero for all four numbers.
                Assert.Equal(status(0, 0, 0, 0), Tom.waitFor("@G"));
                Tom.send("AH", 1);
                Assert.True(furnitureTests.handItemID(Tom.waitFor("BLnew"), "club_sofa") > 0);
                // Credits drop from 100 to 75, so choice 1 costs 25.
                Assert.Equal(75, furnitureTests.VL64(Tom.waitFor("@F")));
                // One month counts as 31 days, and the last number becomes 1.
                Assert.Equal(status(31, 0, 0, 1), Tom.waitFor("@G"));
            }
        }

        [Fact]
        public void tooFewCreditsOrAnUnknownChoiceBuyNothing()
        {
            setClub("tom", false);
            // 24 is one credit short of the 25 the month costs.
            furnitureTests.setCredits("tom", 24);
            using (testClient Tom = testClient.login("tom", "tom123"))
            {
                Tom.send("AH", 1);
                Assert.Equal("Je hebt niet genoeg credits.", Tom.waitFor("BK"));
                Tom.send("AH", 4);
                // Choice 4 is unknown and produces no status packet.
                Assert.False(Tom.receives("@G", 500));
            }
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                // Neither refusal may take credits or create a club row.
                Assert.Equal(24, dbClient.getInt("SELECT credits FROM users WHERE name = 'tom'"));
                Assert.False(dbClient.findsResult("SELECT userid FROM users_club JOIN users ON users.id = userid WHERE name = 'tom'"));
            }
        }

        [Fact]
        public void aPassedGiftIsGivenAtLoginAndAMissingSpriteIsSkipped()
        {
            // One gift left due and one month passed: hc_tv and hcamme are due, but hc_tv is no gift now.
            setClub("lisa", true);
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                dbClient.runQuery("UPDATE catalogue_items SET catalogue_id_page = 1 WHERE name_cct = 'hc_tv'");
            try
            {
                using (testClient Lisa = testClient.login("lisa", "lisa123"))
                {
                    string Hand = Lisa.waitFor("BLnew");
                    Assert.True(furnitureTests.handItemID(Hand, "hcamme") > 0);
                    Assert.Equal(0, furnitureTests.handItemID(Hand, "hc_tv"));
                }
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                    Assert.Equal("1 3", dbClient.getTable("SELECT CONCAT(gifts_due,' ',gifts_received) FROM users_club JOIN users ON users.id = userid WHERE name = 'lisa'").Rows[0][0]);
            }
            finally
            {
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                    dbClient.runQuery("UPDATE catalogue_items SET catalogue_id_page = -1 WHERE name_cct = 'hc_tv'");
            }
        }
    }
}
