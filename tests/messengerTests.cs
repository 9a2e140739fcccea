/*
 * Checks the messenger: friend requests, accepting and declining them, the full-list refusal, and
 * online and offline notices between friends. freshUsers clears every friendship and request in
 * the database and looks up user IDs, so each test starts from an empty state. The tests mix
 * protocol packets with direct virtualMessenger calls to set up friendships and requests.
 */
using System.Threading;
using Holo.Managers;
using Holo.Virtual.Users.Messenger;
using Ion.Storage;
using Xunit;

namespace Holo.Tests
{
    [Collection("server")]
    public class messengerTests
    {
        /// <summary>Empties all friend lists and requests; waits until the users are offline.</summary>
        internal static int[] freshUsers(params string[] Names)
        {
            int[] IDs = new int[Names.Length];
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                // Deletes the rows for all users, which also removes the 200 extra friendships the
                // decline test leaves behind.
                dbClient.runQuery("DELETE FROM messenger_friendships");
                dbClient.runQuery("DELETE FROM messenger_friendrequests");
                for (int i = 0; i < Names.Length; i++)
                {
                    dbClient.AddParamWithValue("name", Names[i]);
                    IDs[i] = dbClient.getInt("SELECT id FROM users WHERE name = @name");
                    // Polls for at most 50 × 100 ms = 5 s and returns whether or not the user has
                    // gone offline by then.
                    for (int Wait = 0; Wait < 50 && userManager.getUser(IDs[i]) != null; Wait++)
                        Thread.Sleep(100);
                }
            }
            return IDs;
        }

        private static int count(string Query, int userID)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("id", userID);
                return dbClient.getInt(Query);
            }
        }

        [Fact]
        public void requestAndAccept()
        {
            int[] IDs = freshUsers("marco", "lisa");
            using (testClient Marco = testClient.login("marco", "marco123"))
            using (testClient Lisa = testClient.login("lisa", "lisa123"))
            {
                Lisa.send("AA");
                Assert.Equal("HH", Lisa.waitFor("Dz"));
                Marco.send("AC", "lisa");
                // The request lists the sender's ID as a VL64, then the name, then the ID again as
                // text.
                Assert.Equal("II" + Encoding.encodeVL64(IDs[0]) + "marco" + (char)2 + IDs[0] + (char)2, Lisa.waitFor("Dz"));
                Lisa.send("AD", IDs[0]);
                Assert.StartsWith("HII" + Encoding.encodeVL64(IDs[0]) + "marco" + (char)2 + "II", Lisa.waitFor("@M"));
                Assert.StartsWith("HII" + Encoding.encodeVL64(IDs[1]) + "lisa" + (char)2 + "HI", Marco.waitFor("@M"));
                // Accepting stores a single row for the pair and removes the request.
                Assert.Equal(1, count("SELECT COUNT(*) FROM messenger_friendships WHERE userid = @id OR friendid = @id", IDs[0]));
                Assert.Equal(0, count("SELECT COUNT(*) FROM messenger_friendrequests", 0));

                Lisa.send("AA");
                Assert.Contains("marco" + (char)2, Lisa.waitFor("@L"));
                Assert.Equal("HH", Lisa.waitFor("Dz"));
            }
        }

        [Fact]
        public void friendsSeeEachOtherComeAndGoAndRemoveEachOther()
        {
            int[] IDs = freshUsers("marco", "lisa");
            virtualMessenger.createFriendship(IDs[1], IDs[0]);
            using (testClient Marco = testClient.login("marco", "marco123"))
            {
                Marco.send("AA");
                // The friend who is offline is listed with "HHH"; her login and logout each send
                // an @MH update to the online friend.
                Assert.Contains("lisa" + (char)2 + "HHH", Marco.waitFor("@L"));
                using (testClient Lisa = testClient.login("lisa", "lisa123"))
                    Assert.Contains("lisa" + (char)2 + "HIH", Marco.waitFor("@MH"));
                Assert.Contains("lisa" + (char)2 + "HHH", Marco.waitFor("@MH"));

                using (testClient Lisa = testClient.login("lisa", "lisa123"))
                {
                    // Consumes the online notice from this login, so the next @M read is the
                    // removal.
                    Marco.waitFor("@MH");
                    Lisa.send("AF", IDs[0]);
                    // Removing a friend sends each side an @M naming the other user's ID, and the
                    // friendship row is deleted.
                    Assert.Equal("HIM" + Encoding.encodeVL64(IDs[0]), Lisa.waitFor("@M"));
                    Assert.Equal("HIM" + Encoding.encodeVL64(IDs[1]), Marco.waitFor("@M"));
                    Assert.Equal(0, count("SELECT COUNT(*) FROM messenger_friendships", 0));
                }
            }
        }

        [Fact]
        public void refusedRequestsAndDeclines()
        {
            int[] IDs = freshUsers("marco", "lisa", "tom");
            virtualMessenger.createFriendship(IDs[0], IDs[2]);
            using (testClient Marco = testClient.login("marco", "marco123"))
            {
                Marco.send("AC", "niemand");
                Assert.Equal("Deze gebruiker bestaat niet.", Marco.waitFor("BK"));
                Marco.send("AC", "marco");
                Assert.Equal("Je kunt jezelf niet als vriend toevoegen.", Marco.waitFor("BK"));
                Marco.send("AC", "tom");
                // Requests to an unknown user, to oneself, and to an existing friend are each
                // refused with a message.
                Assert.Equal("Jullie zijn al vrienden.", Marco.waitFor("BK"));

                // Lisa, offline and no club member, has a full list: her request is taken but refused.
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                {
                    dbClient.AddParamWithValue("id", IDs[1]);
                    // Without a club row she has the normal limit, which the 200 friendships with
                    // IDs 1000 to 1199 fill.
                    dbClient.runQuery("DELETE FROM users_club WHERE userid = @id");
                }
                for (int i = 0; i < 200; i++)
                    virtualMessenger.createFriendship(IDs[1], 1000 + i);
                // A user with a full list can still create a request; it is the acceptance that is
                // refused.
                Assert.True(virtualMessenger.createRequest(IDs[1], IDs[0]));
                Marco.send("AD", IDs[1]);
                Assert.Equal("De vriendenlijst van deze gebruiker is vol.", Marco.waitFor("BK"));
                // Only the existing friendship with the third user remains.
                Assert.Equal(1, count("SELECT COUNT(*) FROM messenger_friendships WHERE userid = @id OR friendid = @id", IDs[0]));

                virtualMessenger.createRequest(IDs[1], IDs[0]);
                virtualMessenger.createRequest(IDs[2], IDs[0]);
                // After the decline, accepting the same request does nothing and sends no message,
                // and only the third user's request is left.
                Marco.send("AE", IDs[1]);
                Marco.send("AD", IDs[1]);
                Assert.False(Marco.receives("BK", 300));
                Assert.Equal(1, count("SELECT COUNT(*) FROM messenger_friendrequests WHERE userid_to = @id", IDs[0]));
                // Declining with 0 removes every remaining request; no reply comes, so the test
                // sleeps before it counts.
                Marco.send("AE", 0);
                Thread.Sleep(300);
                Assert.Equal(0, count("SELECT COUNT(*) FROM messenger_friendrequests WHERE userid_to = @id", IDs[0]));
            }
        }
    }
}
