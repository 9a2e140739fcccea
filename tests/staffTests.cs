/*
 * Tests the staff alert packet EA, which carries a target ID, a message and a reason. The online
 * target receives the message in a BK packet, and an alert row is written to system_stafflog.
 * logged looks that row up by staff ID, target ID and message.
 */
using Ion.Storage;
using Xunit;

namespace Holo.Tests
{
    [Collection("server")]
    public class staffTests
    {
        private static bool logged(string Message, int staffID, int targetID)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("message", Message);
                dbClient.AddParamWithValue("userid", staffID);
                dbClient.AddParamWithValue("targetid", targetID);
                return dbClient.findsResult("SELECT id FROM system_stafflog WHERE action = 'alert' AND userid = @userid AND targetid = @targetid AND message = @message");
            }
        }

        [Fact]
        public void staffAlertsAnOnlineUserAndItIsLogged()
        {
            // freshUsers returns the users' IDs in the order given. marco sends the alert here;
            // the next test shows lisa is refused.
            int[] IDs = messengerTests.freshUsers("marco", "lisa");
            using (testClient Marco = testClient.login("marco", "marco123"))
            using (testClient Lisa = testClient.login("lisa", "lisa123"))
            {
                Marco.send("EA", IDs[1], "Niet schelden!", "scheldwoorden");
                Assert.Equal("Niet schelden!", Lisa.waitFor("BK"));
                Assert.True(logged("Niet schelden!", IDs[0], IDs[1]));
            }
        }

        [Fact]
        public void nonStaffOrAnOfflineTargetChangesNothing()
        {
            int[] IDs = messengerTests.freshUsers("marco", "lisa", "tom");
            using (testClient Marco = testClient.login("marco", "marco123"))
            using (testClient Lisa = testClient.login("lisa", "lisa123"))
            {
                Lisa.send("EA", IDs[0], "Hoi marco", "");
                Assert.Equal("Je bent geen medewerker.", Lisa.waitFor("BK"));
                Assert.False(Marco.receives("BK", 300));
                // tom never logs in, so this alert targets an offline user.
                Marco.send("EA", IDs[2], "Hoi tom", "");
                Assert.Equal("Deze gebruiker is niet online.", Marco.waitFor("BK"));
                // Neither refused alert may leave a row in the log.
                Assert.False(logged("Hoi marco", IDs[1], IDs[0]) || logged("Hoi tom", IDs[0], IDs[2]));
            }
        }
    }
}
