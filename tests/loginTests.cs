/*
 * Checks the login exchange and the DatabaseClient helpers that the other tests rely on. The login
 * tests speak the raw protocol through testClient and check the packets and the closing behaviour.
 * The database tests pin down how parameters persist and how the result helpers behave on empty
 * results.
 */
using System.Data;
using Holo.Source.GameConnectionSystem;
using Ion.Storage;
using Xunit;

namespace Holo.Tests
{
    [Collection("server")]
    public class loginTests
    {
        [Fact]
        public void seededUserLogsInAndGetsCreditsTicketsAndFilm()
        {
            using (testClient Client = new testClient())
            {
                Client.send("@A", "lisa", "lisa123");
                Client.waitFor("@C");
                // The credit packet must parse as a VL64, but its value is not checked here.
                new clientPacketReader("@F" + Client.waitFor("@F")).readVL64();
                // The seeded user has 20 tickets.
                Assert.Equal(20, new clientPacketReader("A|" + Client.waitFor("A|")).readVL64());
                Client.waitFor("A}");
            }
        }

        [Fact]
        public void wrongPasswordIsRefusedAndClosed()
        {
            using (testClient Client = new testClient())
            {
                Client.send("@H", "all");
                Client.send("@A", "lisa", "nope");
                Assert.Equal("Verkeerde naam of wachtwoord.", Client.waitFor("BK"));
                // A refused login ends before any hand packet is sent.
                Assert.False(Client.receives("BL", 300));
            }
        }

        [Fact]
        public void malformedPacketClosesTheConnection()
        {
            using (testClient Client = testClient.login("tom", "tom123"))
            {
                Client.send("@R", "not a number");
                // Gives the server time to drop the connection after a parameter that is not a
                // number.
                System.Threading.Thread.Sleep(500);
                Assert.True(Client.Closed);
            }
        }
    }

    [Collection("server")]
    public class databaseClientTests
    {
        [Fact]
        public void parametersStayUntilClearParams()
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("name", "marco");
                int userID = dbClient.getInt("SELECT id FROM users WHERE name = @name");
                Assert.True(userID > 0);
                // A parameter stays bound for the next query on the same client.
                Assert.Equal(userID, dbClient.getInt("SELECT id FROM users WHERE name = @name"));
                dbClient.ClearParams();
                // After ClearParams @name has no value, so the query matches nothing and getInt
                // returns 0.
                Assert.Equal(0, dbClient.getInt("SELECT id FROM users WHERE name = @name"));
            }
        }

        [Fact]
        public void getRowWithoutMatchHasNoColumns()
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                DataRow Row = dbClient.getRow("SELECT id FROM users WHERE id = -1");
                // With no match getRow returns a row that has no columns, not null.
                Assert.Empty(Row.Table.Columns);
                Assert.False(dbClient.findsResult("SELECT id FROM users WHERE id = -1"));
            }
        }

        [Fact]
        public void insertAndGetIDGivesTheNewRow()
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("word", "insertandgetid");
                int First = dbClient.insertAndGetID("INSERT INTO system_stafflog (action,userid,targetid,timestamp) VALUES (@word,0,0,'')");
                int Second = dbClient.insertAndGetID("INSERT INTO system_stafflog (action,userid,targetid,timestamp) VALUES (@word,0,0,'')");
                Assert.True(First > 0);
                // Two inserts in a row get consecutive IDs.
                Assert.Equal(First + 1, Second);
                dbClient.AddParamWithValue("id", Second);
                Assert.True(dbClient.findsResult("SELECT id FROM system_stafflog WHERE id = @id AND action = @word"));
                // runQueryCount returns the number of affected rows and deletes both test rows
                // again.
                Assert.Equal(2, dbClient.runQueryCount("DELETE FROM system_stafflog WHERE action = @word"));
            }
        }
    }
}
