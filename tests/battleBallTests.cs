/*
 * Drives the BattleBall lobby and game through logged-in test clients against a running server.
 * Each test enters the lobby room, creates or joins games, and waits for the server's replies by
 * header. Tests that shorten Config timers or change tickets restore them in finally blocks.
 * twentyTickets both resets the tickets and reads the number of games played.
 */
using Holo.Source.GameConnectionSystem;
using Ion.Storage;
using Xunit;

namespace Holo.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, since they share the server, the
    /// users and the global Config.
    /// </summary>
    [Collection("server")]
    public class battleBallTests
    {
        /// <summary>Logged in and in the lobby room (3).</summary>
        private static testClient inLobby(string Name)
        {
            testClient Client = testClient.login(Name, Name + "123");
            Client.send("@R", 3);
            // Returns only after the @_ reply to entering room 3.
            Client.waitFor("@_");
            return Client;
        }

        /// <summary>The game ID of a Ci packet: after its state.</summary>
        private static int gameID(string Info)
        {
            clientPacketReader Reader = new clientPacketReader("__" + Info);
            Reader.readVL64();
            return Reader.readVL64();
        }

        /// <summary>Gives the user 20 tickets; returns his games played.</summary>
        private static int twentyTickets(string Name)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("name", Name);
                dbClient.runQuery("UPDATE users SET tickets = 20 WHERE name = @name");
                // Called before a test to read the starting count, and in finally to put the
                // tickets back to 20.
                return dbClient.getInt("SELECT bb_playedgames FROM users WHERE name = @name");
            }
        }

        /// <summary>The team points of a Ct packet, summed or of one team; -1 when it changes no tile.</summary>
        private static int pointsWithTiles(string Status, int Team = -1)
        {
            clientPacketReader Reader = new clientPacketReader("__" + Status);
            int[] Fields = { 7, 3, 4 }; // VL64s after a ball's, a powerup's and a pin's type
            // Skips every object; its type picks how many fields follow it.
            for (int Objects = Reader.readVL64(); Objects > 0; Objects--)
                for (int Field = Fields[Reader.readVL64()]; Field > 0; Field--)
                    Reader.readVL64();
            int Tiles = 0;
            // Two tile lists follow, with four VL64s per tile; only their counts matter here.
            for (int List = 0; List < 2; List++)
            {
                int Count = Reader.readVL64();
                Tiles += Count;
                for (int Field = Count * 4; Field > 0; Field--)
                    Reader.readVL64();
            }
            int Points = 0;
            for (int Teams = Reader.readVL64(), Each = 0; Each < Teams; Each++)
            {
                int Value = Reader.readVL64();
                if (Team == -1 || Team == Each)
                    Points += Value;
            }
            // Example: 2 teams with values 6 and 4 give 10, or 6 when Team is 0. A status that
            // changes no tile gives -1, so callers can wait for one that paints.
            return Tiles > 0 ? Points : -1;
        }

        [Fact]
        public void createJoinStartPlayARoundAndPlayAgain()
        {
            // The countdown and the round length are shortened so the round ends within seconds;
            // the originals are restored in finally.
            int Countdown = Config.Game_Countdown_Seconds, Length = Config.Game_BattleBall_gameLength_Seconds;
            Config.Game_Countdown_Seconds = 1;
            Config.Game_BattleBall_gameLength_Seconds = 2;
            int Played = twentyTickets("marco");
            twentyTickets("lisa");
            try
            {
                using (testClient Marco = inLobby("marco"))
                using (testClient Lisa = inLobby("lisa"))
                {
                    Marco.send("CD", "Spel", 1, 2, 2, 1, 2);
                    // The creator's Ci carries the new game's ID, which is used for joining and in
                    // the listing.
                    int ID = gameID(Marco.waitFor("Ci"));
                    Marco.send("CI");
                    // Asking to start while only the creator is in the game is answered with Cl
                    // instead of a start.
                    Assert.Equal(Encoding.encodeVL64(8), Marco.waitFor("Cl"));

                    Lisa.send("CA");
                    Assert.Contains(Encoding.encodeVL64(ID) + "Spel" + (char)2, Lisa.waitFor("Ch"));
                    Lisa.send("CB", ID);
                    Lisa.waitFor("Ci");
                    Lisa.send("CE", ID, 1);
                    // The creator sees the joined player listed in the game's next Ci.
                    Assert.Contains("lisa" + (char)2, Marco.waitFor("Ci"));

                    // Into the arena out of the lobby room, still in the game; each round costs two tickets.
                    Marco.send("CI");
                    foreach (testClient Client in new[] { Marco, Lisa })
                    {
                        Client.waitFor("Cq");
                        // A| reports 18 tickets: 20 minus the two the round cost.
                        Assert.Equal(Encoding.encodeVL64(18), Client.waitFor("A|"));
                        Client.send("CJ");
                        Assert.StartsWith("xxxxxxxxxx" + (char)13, Client.waitFor("@_"));
                        Client.waitFor("Cs");
                    }

                    Marco.waitFor("Cw");
                    // CK sends a move toward tile 6,6.
                    Marco.send("CK", 6, 6);
                    // The status that paints a tile carries the team points that include it.
                    int Points;
                    do
                        Points = pointsWithTiles(Marco.waitFor("Ct"));
                    while (Points < 0);
                    Assert.True(Points > 0);
                    string Results = Lisa.waitFor("Cx");
                    // The results must not show the creator with a score of 0.
                    Assert.DoesNotContain("marco" + (char)2 + Encoding.encodeVL64(0), Results);

                    // The lobby room emptied and loaded again still lists the finished round.
                    using (testClient Tom = inLobby("tom"))
                    {
                        Tom.send("CA");
                        Assert.Contains("Spel" + (char)2 + "marco" + (char)2, Tom.waitFor("Ch"));
                    }
                    // Games played rose by exactly one for the finished round; the same call also
                    // restores the tickets.
                    Assert.Equal(Played + 1, twentyTickets("marco"));

                    // Both players ask to play again; Cy goes to the creator, and the second
                    // player's tickets drop by another two, to 16.
                    Marco.send("CM");
                    Lisa.send("CM");
                    Marco.waitFor("Cy");
                    Assert.Equal(Encoding.encodeVL64(16), Lisa.waitFor("A|"));
                }
            }
            finally
            {
                twentyTickets("marco");
                twentyTickets("lisa");
                Config.Game_Countdown_Seconds = Countdown;
                Config.Game_BattleBall_gameLength_Seconds = Length;
            }
        }

        [Fact]
        public void sealingARingTakesTheOtherTeamsPointsForTheTileInside()
        {
            int Countdown = Config.Game_Countdown_Seconds, Length = Config.Game_BattleBall_gameLength_Seconds;
            Config.Game_Countdown_Seconds = 1;
            Config.Game_BattleBall_gameLength_Seconds = 60; // the test leaves long before
            try
            {
                using (testClient Marco = inLobby("marco"))
                using (testClient Lisa = inLobby("lisa"))
                {
                    Marco.send("CD", "Ring", 1, 2, 0); // no powerups
                    int ID = gameID(Marco.waitFor("Ci"));
                    // Joining team 1 works here without an observing CB first.
                    Lisa.send("CE", ID, 1);
                    Assert.Contains("lisa" + (char)2, Marco.waitFor("Ci"));
                    Marco.send("CI");
                    foreach (testClient Client in new[] { Marco, Lisa })
                    {
                        Client.waitFor("Cq");
                        Client.send("CJ");
                        Client.waitFor("Cs");
                    }

                    // Lisa paints 7,7 next to her spawn; marco, from 1,1, then lands three times on
                    // each of its four neighbours, which seals them and fills 7,7 in his colour.
                    Marco.waitFor("Cw");
                    Lisa.send("CK", 7, 7);
                    int[][] Ring = { new[] { 7, 6 }, new[] { 6, 7 }, new[] { 7, 8 }, new[] { 8, 7 } };
                    string Status = null;
                    // Twelve moves land on each of the four ring tiles three times.
                    for (int Step = 0; Step < 12; Step++)
                    {
                        int[] Goal = Ring[Step % 4];
                        Marco.send("CK", Goal[0], Goal[1]);
                        // Two balls, marco's (object 1) first, and his on the goal.
                        string Landed = Encoding.encodeVL64(2) + Encoding.encodeVL64(0) + Encoding.encodeVL64(1) +
                                        Encoding.encodeVL64(Goal[0]) + Encoding.encodeVL64(Goal[1]);
                        // Status packets are skipped until one shows the creator's ball on the
                        // goal tile.
                        do
                            Status = Marco.waitFor("Ct");
                        while (!Status.StartsWith(Landed));
                        if (Step == 0)
                            Assert.Equal(6, pointsWithTiles(Status, 1)); // lisa's Clicked 7,7
                    }
                    // After the ring is sealed, team 1 holds no points.
                    Assert.Equal(0, pointsWithTiles(Status, 1));
                }
            }
            finally
            {
                twentyTickets("marco");
                twentyTickets("lisa");
                Config.Game_Countdown_Seconds = Countdown;
                Config.Game_BattleBall_gameLength_Seconds = Length;
            }
        }

        [Fact]
        public void refusalsAndLeavingTheLobby()
        {
            using (testClient Marco = inLobby("marco"))
            using (testClient Lisa = inLobby("lisa"))
            using (testClient Tom = inLobby("tom"))
            {
                // An invalid CD is refused with a BK message instead of a Ci.
                Marco.send("CD", "Niets", 99, 2, 0);
                Assert.Equal("Deze kaart bestaat niet.", Marco.waitFor("BK"));
                Marco.send("CD", "Vier", 1, 4, 0);
                int ID = gameID(Marco.waitFor("Ci"));
                // A second game by the same creator is refused: it never appears in the listing
                // checked below.
                Marco.send("CD", "Tweede", 1, 2, 0);

                // Four teams of two: the third in team 0 is refused.
                Tom.send("CB", ID);
                Tom.waitFor("Ci");
                Lisa.send("CE", ID, 0);
                Assert.Contains("lisa" + (char)2, Tom.waitFor("Ci"));
                Tom.send("CE", ID, 0);
                // The refused join is answered with Cl 1.
                Assert.Equal(Encoding.encodeVL64(1), Tom.waitFor("Cl"));
                Tom.send("CA");
                Assert.DoesNotContain("Tweede", Tom.waitFor("Ch"));

                // Leaving the lobby room leaves the game, and stops observing it.
                Lisa.send("@Q");
                // Leaving sends Cm with the game's ID to the leaver, and the observer's next Ci no
                // longer lists her.
                Assert.Equal(Encoding.encodeVL64(ID), Lisa.waitFor("Cm"));
                Assert.DoesNotContain("lisa" + (char)2, Tom.waitFor("Ci"));
                Tom.send("@Q");
                Lisa.send("@R", 3);
                // Re-entering the room returns the unit list, which gives the creator's unit ID.
                string marcoID = roomTests.unitID(Lisa.waitFor("@\\"), "marco");

                // The owner logging out removes his waiting game.
                Marco.Dispose();
                // @] with that unit ID shows that the creator has left the room.
                Lisa.waitFor("@]" + marcoID);
                Lisa.send("CA");
                Assert.DoesNotContain("Vier", Lisa.waitFor("Ch"));
                // The observer left the room earlier, so the removed game sends it no Cm within
                // 500 ms.
                Assert.False(Tom.receives("Cm", 500));
            }
        }
    }
}
