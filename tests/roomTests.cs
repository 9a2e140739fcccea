using System;
using System.Collections.Generic;
using Xunit;

namespace Holo.Tests
{
    [Collection("server")]
    public class roomTests
    {
        /// <summary>The roomUID of a named unit in a @\ packet.</summary>
        internal static string unitID(string Units, string Name)
        {
            foreach (string Line in Units.Split((char)13))
            {
                if (Line.StartsWith("n:") && Line.EndsWith((char)4 + Name))
                    return Line.Substring(2, Line.IndexOf((char)4) - 2);
            }
            return null;
        }

        /// <summary>The next status line of that unit.</summary>
        internal static string nextStatus(testClient Client, string roomUID, int Milliseconds = 5000)
        {
            string Packet = Client.waitFor(delegate (string Candidate)
            {
                return Candidate.StartsWith("@b") && Array.Exists(Candidate.Substring(2).Split((char)13), Line => Line.StartsWith(roomUID + " "));
            }, Milliseconds);
            Assert.True(Packet != null, "no status of unit " + roomUID);
            return Array.Find(Packet.Substring(2).Split((char)13), Line => Line.StartsWith(roomUID + " "));
        }

        [Fact]
        public void twoUsersSeeEachOtherWalkAroundTheWallAndTurnTheHead()
        {
            using (testClient Marco = testClient.login("marco", "marco123"))
            using (testClient Lisa = testClient.login("lisa", "lisa123"))
            {
                Marco.send("@R", 1);
                Marco.waitFor("@_");
                Lisa.send("@R", 1);
                Assert.NotNull(unitID(Lisa.waitFor("@\\"), "marco"));
                string lisaID = unitID(Marco.waitFor(Packet => Packet.StartsWith("@\\") && unitID(Packet, "lisa") != null), "lisa");
                Assert.StartsWith(lisaID + " 1,1,0,", nextStatus(Marco, lisaID));

                // Row 4 has no floor from x 3 to 8: the walk from the door at 1,1 goes round it.
                Lisa.send("@W", 5, 8);
                List<string> Steps = new List<string>();
                string Status;
                while ((Status = nextStatus(Marco, lisaID)).Contains("mv "))
                    Steps.Add(Status.Substring(Status.IndexOf("mv ") + 3).Split(',')[0] + "," + Status.Substring(Status.IndexOf("mv ") + 3).Split(',')[1]);
                Assert.StartsWith(lisaID + " 5,8,0,", Status);
                Assert.Equal("5,8", Steps[Steps.Count - 1]);
                foreach (string Step in Steps)
                {
                    string[] XY = Step.Split(',');
                    Assert.False(XY[1] == "4" && int.Parse(XY[0]) >= 3 && int.Parse(XY[0]) <= 8, "stepped on " + Step);
                }

                // Body rotation 4 (facing larger Y); looking at a square to the right gives 3.
                Lisa.send("@V", 7, 9);
                Assert.EndsWith(",4,3/", nextStatus(Marco, lisaID));

                // Facing larger X, a square up and to the right gives 1; facing smaller Y, a square
                // up and to the left gives 7.
                Lisa.send("@W", 6, 8);
                while (nextStatus(Marco, lisaID).Contains("mv ")) ;
                Lisa.send("@V", 7, 7);
                Assert.EndsWith(",2,1/", nextStatus(Marco, lisaID));
                Lisa.send("@W", 6, 7);
                while (nextStatus(Marco, lisaID).Contains("mv ")) ;
                Lisa.send("@V", 5, 6);
                Assert.EndsWith(",0,7/", nextStatus(Marco, lisaID));

                // 4,4 has no floor: the unit stays where it is.
                Lisa.send("@W", 4, 4);
                Assert.False(Marco.receives("@b" + lisaID + " 6,7,0,0,7/mv", 1500));

                Lisa.send("@Q");
                Assert.Equal(lisaID, Marco.waitFor("@]"));
            }
        }
    }
}
