/*
 * Tests sound machines and jukeboxes end to end. Items are given by direct inserts, machines are
 * placed in room 1 through the client, and songs are made either by packets or by the statically
 * imported soundMachineManager helpers. Expected packets are built with those same helpers and
 * compared without their first two characters, since waitFor returns content only. Playlist timing
 * is checked by moving virtualUser.playlistStarted back, so that a known number of tenths has
 * passed. Each test ends by picking the machine up and waiting for A^.
 */
using System;
using Holo.Source.GameConnectionSystem;
using Holo.Virtual.Users;
using Ion.Storage;
using Xunit;
using static Holo.Managers.soundMachineManager;

namespace Holo.Tests
{
    [Collection("server")]
    public class soundMachineTests
    {
        private const string Refused = "Dit nummer kan niet worden opgeslagen.";

        /// <summary>Puts a new item in marco's hand.</summary>
        private static int giveItem(string Sprite, string Var = "")
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("sprite", Sprite);
                dbClient.AddParamWithValue("var", Var);
                // Takes the first catalogue row for the sprite together with marco's user ID. No
                // roomid or position is given.
                return dbClient.insertAndGetID("INSERT INTO furniture (tid,ownerid,var) SELECT c.tid,u.id,@var FROM catalogue_items c, users u WHERE c.name_cct = @sprite AND u.name = 'marco' LIMIT 1");
            }
        }

        /// <summary>Enters room 1 and places a new machine of marco's there.</summary>
        private static int placeMachine(testClient Marco, string Sprite, int X)
        {
            int machineID = giveItem(Sprite);
            Marco.send("@R", 1);
            Marco.waitFor("@b");
            // Places the machine at X,9 and waits for the A] that starts with its ID. Each test
            // passes its own X.
            Marco.send("@J", machineID, X, 9, 0);
            Marco.waitFor("A]" + machineID);
            return machineID;
        }

        /// <summary>The play time and song count of a playlist packet.</summary>
        private static int[] playlist(testClient Client, int machineID)
        {
            Client.send("BJ", machineID);
            clientPacketReader Reader = new clientPacketReader("__" + Client.waitFor("EC"));
            // The first VL64 is the play time and the second is the song count; anything after
            // them is left unread.
            return new[] { Reader.readVL64(), Reader.readVL64() };
        }

        [Fact]
        public void saveAndBurnASong()
        {
            using (testClient Marco = testClient.login("marco", "marco123"))
            {
                int machineID = placeMachine(Marco, "sound_machine", 10);
                int set1 = giveItem("sound_set_1"), set2 = giveItem("sound_set_2");
                int diskID = giveItem("song_disk");
                Marco.send("BB", machineID, set1, 1);
                Marco.send("BB", machineID, set2, 2);
                // The first Dm answers the first set. The second must equal the packet built from
                // 0,1,2,0,0.
                Marco.waitFor("Dm");
                Assert.Equal(machineSetsPacket(new[] { 0, 1, 2, 0, 0 }).Substring(2), Marco.waitFor("Dm"));

                // The title contains a char 2, which the packets use to end a field. The stored
                // title comes back as "Mijn lied" without it.
                Marco.send("BF", machineID, "Mijn\u0002 lied", "1:1,4;10,2:2:12,3:");
                string List = Marco.waitFor("EB");
                var Songs = getSongs(machineID);
                Assert.Equal(songListPacket(Songs).Substring(2), List);
                Assert.Equal("Mijn lied", Songs[0].Title);

                Marco.send("BI", machineID, Songs[0].ID);
                // Burning rewrites the disk's var to the diskVar of song and owner, reduced by
                // stripExtra, and marks the song burnt.
                Assert.Contains(stripExtra(diskID, diskVar(Songs[0], "marco")), Marco.waitFor("BLupdate"));
                Assert.True(getSong(Songs[0].ID).isBurnt);

                // Placed in the room, the disk shows its song as in the hand.
                Marco.send("@J", diskID, 9, 8, 0);
                // The same var appears between char 2 marks at the end of the A] packet.
                Assert.EndsWith((char)2 + stripExtra(diskID, diskVar(Songs[0], "marco")) + (char)2, Marco.waitFor("A]"));
                Marco.send("@N", diskID);
                Marco.send("@N", machineID);
                Marco.waitFor("A^");
            }
        }

        [Fact]
        public void onlyTheOwnerSavesSongsOfTheSetsInTheMachineAndBurnsATitleOnce()
        {
            using (testClient Marco = testClient.login("marco", "marco123"), Lisa = testClient.login("lisa", "lisa123"))
            {
                int machineID = placeMachine(Marco, "sound_machine", 9);
                int marcoID;
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                {
                    marcoID = dbClient.getInt("SELECT id FROM users WHERE name = 'marco'");
                    // Blank disks in marco's hand would let a later burn succeed. Deleting them
                    // makes the disk given below the only blank one.
                    dbClient.runQuery("DELETE FROM furniture WHERE var = '' AND roomid = '0' AND tid = (SELECT tid FROM catalogue_items WHERE name_cct = 'song_disk')");
                }
                putInMachine(giveItem("sound_set_1"), marcoID, machineID, 1);
                // Only set 1 is in the machine, and this owner's data "1:1,2;10,2" is refused.
                // Lisa's "1:1,2" below, the same data addSong stores, is refused as well.
                Marco.send("BF", machineID, "Twee", "1:1,2;10,2");
                Assert.Equal(Refused, Marco.waitFor("BK"));
                Lisa.send("@R", 1);
                Lisa.waitFor("@b");
                Lisa.send("BF", machineID, "Van lisa", "1:1,2");
                Assert.Equal(Refused, Lisa.waitFor("BK"));

                // Editing keeps to the same rules; a burnt song stays as it is.
                int songID = addSong(marcoID, machineID, "Oud", 2, "1:1,2");
                int burntID = addSong(marcoID, machineID, "Oud", 2, "1:1,2");
                markBurnt(burntID);
                Marco.send("BG", machineID, songID, "Nieuw", "1:9,3");
                Marco.waitFor("EB");
                Assert.Equal("Nieuw", getSong(songID).Title);
                Marco.send("BG", machineID, burntID, "Nieuw", "1:9,3");
                Assert.Equal(Refused, Marco.waitFor("BK"));

                // The same title is burnt only once; without a blank disk nothing is burnt.
                saveSong(songID, "Oud", 2, "1:1,2");
                giveItem("song_disk");
                // Burning songID fails because burntID, also titled Oud, is burnt already. burntID
                // itself burns onto the only blank disk, after which no blank disk is left.
                Marco.send("BI", machineID, songID);
                Assert.Equal("Je hebt al een nummer met deze titel gebrand.", Marco.waitFor("BK"));
                Marco.send("BI", machineID, burntID);
                Marco.waitFor("BLupdate");
                Marco.send("BI", machineID, burntID);
                Assert.Equal("Je hebt geen lege disk.", Marco.waitFor("BK"));

                // Adds songs until the machine holds maxSongs, so the next save is refused.
                for (int i = countSongs(machineID); i < maxSongs; i++)
                    addSong(marcoID, machineID, "Vol", 0, "");
                Marco.send("BF", machineID, "Te veel", "1:1,2");
                Assert.Equal(Refused, Marco.waitFor("BK"));
                Marco.send("@N", machineID);
                Marco.waitFor("A^");
            }
        }

        [Fact]
        public void aSoundMachinePlaysItsOwnSongsRound()
        {
            using (testClient Marco = testClient.login("marco", "marco123"))
            {
                int machineID = placeMachine(Marco, "sound_machine", 8);
                // Durations 1 and 2 give the list three slots.
                int First = addSong(1, machineID, "Een", 1, "1:1,1");
                int Second = addSong(1, machineID, "Twee", 2, "1:1,2");
                int Other = addSong(1, machineID + 1000, "Ander", 1, "1:1,1");
                Marco.send("BL", machineID, 2, First, Second);
                Marco.waitFor("EC");
                // A song stored under another machine ID is not taken into this playlist, and no
                // EC arrives within 300 ms.
                Marco.send("BL", machineID, 1, Other);
                Assert.False(Marco.receives("EC", 300));

                // Three slots last 60 tenths: after 70 the list is 10 into its second round.
                virtualUser.playlistStarted[machineID] = DateTime.Now.AddSeconds(-7);
                int[] Played = playlist(Marco, machineID);
                // The range 10 to 12 allows for the time between setting the start and the reply.
                Assert.InRange(Played[0], 10, 12);
                Assert.Equal(2, Played[1]);
                Marco.send("@N", machineID);
                Marco.waitFor("A^");
            }
        }

        [Fact]
        public void aJukeboxDropsPlayedSongsAndGivesItsDisksBack()
        {
            using (testClient Marco = testClient.login("marco", "marco123"))
            {
                int jukeboxID = placeMachine(Marco, "jukebox", 7);
                // Both songs are stored with machine 0 and given to marco on disks whose var is
                // diskVar.
                Song Short = getSong(addSong(1, 0, "Kort", 1, "1:1,1"));
                Song Long = getSong(addSong(1, 0, "Lang", 3, "1:1,3"));
                int shortDisk = giveItem("song_disk", diskVar(Short, "marco"));
                int longDisk = giveItem("song_disk", diskVar(Long, "marco"));
                Marco.send("BN", jukeboxID, shortDisk, 1);
                // Adding a disk to slot 1 is answered with jukeboxSongAddedPacket for its song.
                Assert.Equal(jukeboxSongAddedPacket(Short).Substring(2), Marco.waitFor("EO"));
                Marco.send("BN", jukeboxID, longDisk, 2);
                Marco.waitFor("EO");
                Assert.Equal(2, playlist(Marco, jukeboxID)[1]);

                // The short song (20 tenths) has played after 30: 10 into the long one.
                virtualUser.playlistStarted[jukeboxID] = DateTime.Now.AddSeconds(-3);
                int[] Played = playlist(Marco, jukeboxID);
                Assert.InRange(Played[0], 10, 12);
                // The short song has finished playing and left the list, so one song remains.
                Assert.Equal(1, Played[1]);

                Marco.send("BO", jukeboxID, 2);
                // Removing slot 2 returns the long disk, named by its VL64 ID and title. One disk
                // stays with the jukebox, and the playlist then reads 0 time and 0 songs.
                Assert.Contains(Encoding.encodeVL64(longDisk) + "Lang", Marco.waitFor("EM"));
                Assert.Single(getJukeboxDisks(jukeboxID));
                Assert.Equal(new[] { 0, 0 }, playlist(Marco, jukeboxID));
                Marco.send("@N", jukeboxID);
                Marco.waitFor("A^");
            }
        }
    }
}
