using System;
using Holo.Managers;
using Holo.Virtual.Users;
using Ion.Storage;
using Xunit;

namespace Holo.Tests
{
    [Collection("server")]
    public class wobbleSquabbleTests
    {
        private static void setTickets(string Name, int Tickets)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("name", Name);
                dbClient.AddParamWithValue("tickets", Tickets);
                dbClient.runQuery("UPDATE users SET tickets = @tickets WHERE name = @name");
            }
        }

        /// <summary>Enters the pool and returns the user's own roomUID.</summary>
        private static string enterPool(testClient Client, string Name)
        {
            Client.send("@R", 2);
            return roomTests.unitID(Client.waitFor("@\\"), Name);
        }

        /// <summary>Waits for a status line of the unit that holds the text.</summary>
        private static string waitStatus(testClient Client, string roomUID, string Text, int Milliseconds = 10000)
        {
            string Packet = Client.waitFor(delegate (string Candidate)
            {
                return Candidate.StartsWith("@b") && Array.Exists(Candidate.Substring(2).Split((char)13), Line => Line.StartsWith(roomUID + " ") && Line.Contains(Text));
            }, Milliseconds);
            Assert.True(Packet != null, "no status of unit " + roomUID + " with " + Text);
            return Array.Find(Packet.Substring(2).Split((char)13), Line => Line.StartsWith(roomUID + " ") && Line.Contains(Text));
        }

        [Fact]
        public void twoSwimmersQueuePlayAndTheLoserFallsIn()
        {
            setTickets("marco", 20);
            setTickets("lisa", 20);
            using (testClient Marco = testClient.login("marco", "marco123"))
            using (testClient Lisa = testClient.login("lisa", "lisa123"))
            {
                string marcoID = enterPool(Marco, "marco");
                string lisaID = enterPool(Lisa, "lisa");

                // Into the water at 18,12, one after the other. A click on the beam takes each to
                // the nearest joining tile, then along the queue.
                Marco.send("@W", 18, 12);
                Assert.StartsWith(marcoID + " 19,12,0,", waitStatus(Marco, marcoID, "swim"));
                Marco.send("@W", 21, 17);
                Lisa.send("@W", 18, 12);
                waitStatus(Lisa, lisaID, "swim");
                Lisa.send("@W", 21, 9);

                Assert.Equal("0:" + marcoID + (char)13 + "1:" + lisaID, Marco.waitFor("As", 20000));
                Marco.waitFor("Ar");
                for (int i = 0; i < 3; i++)
                {
                    // A shifts the balance by 35 to 44 to the left; after three Marco falls.
                    Marco.send("DA", "A");
                    Assert.StartsWith("-3" + (char)9 + "-", Marco.waitFor("Av"));
                }
                Assert.Equal("1", Marco.waitFor("Aw"));
                Assert.Equal(19, furnitureTests.VL64(Marco.waitFor("A|")));
                Assert.Equal(19, furnitureTests.VL64(Lisa.waitFor("A|")));
                // The next game throws the loser into the water beside the beam.
                Assert.StartsWith(marcoID + " 20,15,0,", waitStatus(Lisa, marcoID, "swim"));
                Lisa.waitFor("At");

                // The winner may walk off the beam: she jumps into the water.
                Lisa.send("@W", 20, 11);
                Assert.StartsWith(lisaID + " 20,11,0,", waitStatus(Marco, lisaID, "swim"));
            }
        }

        [Fact]
        public void aStarterWithoutTicketsFallsInAndTheQueueMovesUp()
        {
            setTickets("marco", 20);
            setTickets("lisa", 20);
            setTickets("tom", 20);
            using (testClient Marco = testClient.login("marco", "marco123"))
            using (testClient Lisa = testClient.login("lisa", "lisa123"))
            using (testClient Tom = testClient.login("tom", "tom123"))
            {
                string marcoID = enterPool(Marco, "marco");
                string lisaID = enterPool(Lisa, "lisa");
                string tomID = enterPool(Tom, "tom");

                // Marco on the start tile 21,15, Tom queueing behind him on 21,16.
                Marco.send("@W", 18, 12);
                waitStatus(Marco, marcoID, "swim");
                Marco.send("@W", 21, 17);
                while (!waitStatus(Lisa, marcoID, "/").StartsWith(marcoID + " 21,15,")) ;
                Tom.send("@W", 18, 12);
                waitStatus(Tom, tomID, "swim");
                Tom.send("@W", 21, 17);
                while (!waitStatus(Lisa, tomID, "/").StartsWith(tomID + " 21,16,")) ;

                // Marco's tickets are spent while he waits; Lisa comes to the other start tile.
                foreach (virtualUser User in userManager.getUsersSnapshot())
                    if (User._Username == "marco")
                        User.sendTickets(0);
                Lisa.send("@W", 18, 12);
                waitStatus(Lisa, lisaID, "swim");
                Lisa.send("@W", 21, 9);
                Assert.StartsWith("Je hebt minstens 1 ticket(s) nodig", Marco.waitFor("BK", 20000));
                Assert.Equal("0:" + tomID + (char)13 + "1:" + lisaID, Lisa.waitFor("As", 10000));
            }
        }

        [Fact]
        public void theBeamNeedsASwimmerWithTickets()
        {
            setTickets("tom", 0);
            using (testClient Tom = testClient.login("tom", "tom123"))
            {
                string tomID = enterPool(Tom, "tom");
                Tom.send("@W", 21, 13);
                Assert.StartsWith("Wobble Squabble speel je vanuit het water", Tom.waitFor("BK"));
                Assert.Null(Tom.waitFor(Packet => Packet.StartsWith("@b") && Packet.Contains("mv "), 1000));

                Tom.send("@W", 18, 12);
                waitStatus(Tom, tomID, "swim");
                Tom.send("@W", 21, 9);
                Assert.StartsWith("Je hebt minstens 1 ticket(s) nodig", Tom.waitFor("BK", 10000));
                // He stays on the joining tile, in the water.
                Assert.StartsWith(tomID + " 21,7,0,", waitStatus(Tom, tomID, "swim"));
            }
        }
    }
}
