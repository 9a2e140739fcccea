/*
 * Handles the sound machine and jukebox packets. Apart from BE, which needs only a song ID, every
 * packet starts with the item ID of a machine in the user's room, and the machine's sprite decides
 * which headers it accepts. Sets, songs, disks and playlists are kept through soundMachineManager.
 * The moment each playlist started is held in the static playlistStarted map, which all users
 * share and which is keyed by machine ID. playingList turns that moment into the current position:
 * a sound machine loops its list, while a jukebox drops finished songs from its stored playlist
 * each time it is read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using Holo.Managers;
using Holo.Source.GameConnectionSystem;
using Holo.Virtual.Rooms.Items;
using Ion.Storage;

namespace Holo.Virtual.Users
{
    /// <summary>
    /// Sound machines and jukeboxes in the room the user is in.
    /// </summary>
    public partial class virtualUser
    {
        /// <summary>The moment the playlist of each machine was set; a jukebox's moves on to the start of its first song.</summary>
        internal static readonly ConcurrentDictionary<int, DateTime> playlistStarted = new ConcurrentDictionary<int, DateTime>();

        /// <summary>
        /// The packets carry the machine's item ID: a sound machine or jukebox standing in the
        /// user's room. Anyone there may look; only the room's owner changes anything.
        /// </summary>
        private void soundMachinePacket(string Header, clientPacketReader Reader)
        {
            if (Header == "BE")
            {
                // Song info needs no machine, so it is answered before any machine ID is read.
                soundMachineManager.Song Song = soundMachineManager.getSong(Reader.readVL64());
                if (Song != null)
                    sendData(soundMachineManager.songInfoPacket(Song));
                return;
            }

            // The machine ID is always the first field after the header, so it is read before any
            // header-specific fields.
            floorItem Machine = Room == null ? null : Room.getFloorItem(Reader.readVL64());
            string Sprite = Machine == null ? null : Machine.Sprite;
            bool Jukebox = Header == "BM" || Header == "BN" || Header == "BO";
            // BJ works on either kind of machine, BM, BN and BO only on a jukebox, and every other
            // header only on a sound machine. A wrong or missing item ends the packet without a
            // reply.
            if (Header == "BJ" ? !soundMachineManager.isSoundFurni(Sprite) : Jukebox ? !soundMachineManager.isJukebox(Sprite) : !soundMachineManager.isSoundMachine(Sprite))
                return;
            int ID = Machine.ID;
            switch (Header)
            {
                case "BA":
                    sendSets(ID);
                    break;

                case "BB":
                    {
                        int itemID = Reader.readVL64();
                        int Slot = Reader.readVL64();
                        // A set can go in only from the owner's own hand, checked against the keys
                        // of getHandSets, and only into slots 1 to setSlots.
                        if (ownsRoom && Slot >= 1 && Slot <= soundMachineManager.setSlots && soundMachineManager.getHandSets(userID).Exists(Set => Set.Key == itemID))
                            soundMachineManager.putInMachine(itemID, userID, ID, Slot);
                        // The sets are sent back even after a refusal, so the client redraws the
                        // real state.
                        sendSets(ID);
                        break;
                    }

                case "BC":
                    {
                        int Slot = Reader.readVL64();
                        int ownerID;
                        if (ownsRoom)
                            soundMachineManager.takeFromMachine(ID, Slot, out ownerID);
                        sendSets(ID);
                        break;
                    }

                case "BD":
                    sendData(soundMachineManager.songListPacket(soundMachineManager.getSongs(ID)));
                    break;

                case "BF":
                    {
                        string Title = Reader.readString();
                        string Data = Reader.readString();
                        // songLength is computed even for non-owners; every refusal sends the same
                        // BK text.
                        int Length = songLength(ID, Data);
                        if (!ownsRoom || Length < 0 || soundMachineManager.countSongs(ID) >= soundMachineManager.maxSongs)
                            sendData("BKDit nummer kan niet worden opgeslagen.");
                        else
                        {
                            soundMachineManager.addSong(userID, ID, soundMachineManager.cleanTitle(Title), Length, Data);
                            sendData(soundMachineManager.songListPacket(soundMachineManager.getSongs(ID)));
                        }
                        break;
                    }

                case "BG":
                    {
                        soundMachineManager.Song Song = soundMachineManager.getSong(Reader.readVL64());
                        string Title = Reader.readString();
                        string Data = Reader.readString();
                        int Length = songLength(ID, Data);
                        // Editing requires the song to belong to this machine. saveSong returning
                        // false is reported like any other refusal.
                        if (!ownsRoom || Length < 0 || Song == null || Song.machineID != ID || !soundMachineManager.saveSong(Song.ID, soundMachineManager.cleanTitle(Title), Length, Data))
                            sendData("BKDit nummer kan niet worden opgeslagen.");
                        else
                            sendData(soundMachineManager.songListPacket(soundMachineManager.getSongs(ID)));
                        break;
                    }

                case "BH":
                    {
                        int songID = Reader.readVL64();
                        if (ownsRoom)
                            soundMachineManager.deleteSong(songID, ID);
                        // deleteSong also gets the machine ID, and the list is sent back whether
                        // or not anything was deleted.
                        sendData(soundMachineManager.songListPacket(soundMachineManager.getSongs(ID)));
                        break;
                    }

                case "BI":
                    burnSong(ID, Reader.readVL64());
                    break;

                case "BJ":
                    {
                        int playTime;
                        List<soundMachineManager.Song> Playlist = playingList(Machine, out playTime);
                        sendData(soundMachineManager.playlistPacket(playTime, Playlist));
                        break;
                    }

                case "BL":
                    {
                        int Count = Reader.readVL64();
                        // The whole list is checked before anything is stored. A count outside 0
                        // to playlistLimit, or any ID not among this machine's songs, ends the
                        // packet and keeps the old playlist. A count of 0 stores an empty
                        // playlist.
                        if (!ownsRoom || Count < 0 || Count > soundMachineManager.playlistLimit)
                            return;
                        List<soundMachineManager.Song> Songs = soundMachineManager.getSongs(ID);
                        List<int> songIDs = new List<int>();
                        for (int i = 0; i < Count; i++)
                        {
                            int songID = Reader.readVL64();
                            if (!Songs.Exists(Song => Song.ID == songID))
                                return;
                            songIDs.Add(songID);
                        }
                        soundMachineManager.setPlaylist(ID, songIDs);
                        // A new playlist restarts the clock, so the reply reports position 0.
                        playlistStarted[ID] = DateTime.Now;
                        sendData(soundMachineManager.playlistPacket(0, soundMachineManager.getPlaylist(ID)));
                        break;
                    }

                case "BM":
                    sendDisks(ID);
                    break;

                case "BN":
                    {
                        int itemID = Reader.readVL64();
                        int Slot = Reader.readVL64();
                        // For non-owners Var stays null instead of being read from the hand.
                        string Var = ownsRoom ? soundMachineManager.getHandDiskVar(itemID, userID) : null;
                        soundMachineManager.Song Song = soundMachineManager.getSong(soundMachineManager.songOfDisk(Var));
                        if (Song == null || Slot < 1 || Slot > soundMachineManager.jukeboxSlots || !soundMachineManager.putInMachine(itemID, userID, ID, Slot))
                            return;
                        int playTime;
                        // playingList runs first so that finished songs are dropped and, if the
                        // list has emptied, the clock is reset. A song added to an idle jukebox
                        // therefore starts at once. When the list is full, the disk stays in its
                        // slot but is not queued.
                        if (playingList(Machine, out playTime).Count < soundMachineManager.jukeboxPlaylistLimit)
                        {
                            soundMachineManager.addToPlaylist(ID, Song.ID);
                            sendData(soundMachineManager.jukeboxSongAddedPacket(Song));
                        }
                        break;
                    }

                case "BO":
                    {
                        int Slot = Reader.readVL64();
                        int ownerID = 0;
                        // The disk's variable is read with the ID that takeFromMachine reports as
                        // its owner, not with the current user's ID.
                        int itemID = ownsRoom ? soundMachineManager.takeFromMachine(ID, Slot, out ownerID) : 0;
                        if (itemID > 0)
                        {
                            int songID = soundMachineManager.songOfDisk(soundMachineManager.getHandDiskVar(itemID, ownerID));
                            int playTime;
                            List<soundMachineManager.Song> Playlist = playingList(Machine, out playTime);
                            // Removing the song at the head restarts the clock, so the next song
                            // plays from its start instead of mid-way.
                            if (Playlist.Count > 0 && Playlist[0].ID == songID)
                                playlistStarted[ID] = DateTime.Now;
                            soundMachineManager.removeFromPlaylist(ID, songID);
                        }
                        sendDisks(ID);
                        break;
                    }
            }
        }

        /// <summary>Answers BA: the sets in the machine and the sets in the user's hand.</summary>
        private void sendSets(int machineID)
        {
            sendData(soundMachineManager.machineSetsPacket(soundMachineManager.getMachineSets(machineID)));
            // Only the values of the hand-set pairs are sent; their keys are the item IDs that BB
            // checks.
            sendData(soundMachineManager.handSetsPacket(soundMachineManager.getHandSets(userID).ConvertAll(Set => Set.Value)));
        }

        /// <summary>Answers BM: the disks in the jukebox and the burnt disks in the user's hand.</summary>
        private void sendDisks(int jukeboxID)
        {
            sendData(soundMachineManager.jukeboxDisksPacket(soundMachineManager.getJukeboxDisks(jukeboxID)));
            sendData(soundMachineManager.handDisksPacket(soundMachineManager.getHandDisks(userID)));
        }

        /// <summary>
        /// The length of a song the machine can play, or -1: the data must parse and every set
        /// it uses must be in the machine.
        /// </summary>
        private static int songLength(int machineID, string Data)
        {
            int Length;
            List<int> Sets = new List<int>();
            // parseSongData fills Sets with the set IDs the song uses.
            if (!soundMachineManager.parseSongData(Data, out Length, Sets))
                return -1;
            int[] inMachine = soundMachineManager.getMachineSets(machineID);
            // Example: a song using sets 3 and 5 in a machine holding {3, 4} fails on 5 and
            // returns -1.
            foreach (int Set in Sets)
                if (Array.IndexOf(inMachine, Set) < 0)
                    return -1;
            return Length;
        }

        /// <summary>
        /// Burns a song of the machine onto a blank song disk in the owner's hand. A title he
        /// already burnt, or no blank disk, is refused.
        /// </summary>
        private void burnSong(int machineID, int songID)
        {
            soundMachineManager.Song Song = soundMachineManager.getSong(songID);
            if (!ownsRoom || Song == null || Song.machineID != machineID)
                return;
            if (soundMachineManager.burnedTitleTaken(userID, Song.Title, Song.ID))
            {
                sendData("BKJe hebt al een nummer met deze titel gebrand.");
                return;
            }

            int diskID = 0;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                // The query selects the user's items with roomid 0. Ascending id order together
                // with the diskID == 0 test picks the lowest-numbered blank disk.
                foreach (DataRow Item in dbClient.getTable("SELECT id,tid,var FROM furniture WHERE ownerid = @userid AND roomid = '0' ORDER BY id ASC").Rows)
                    if (diskID == 0 && soundMachineManager.isSongDisk(catalogueManager.getTemplate(Convert.ToInt32(Item["tid"])).Sprite) && soundMachineManager.songOfDisk(Convert.ToString(Item["var"])) == 0)
                        diskID = Convert.ToInt32(Item["id"]);
            }
            if (diskID == 0)
            {
                sendData("BKJe hebt geen lege disk.");
                return;
            }

            // The disk's new variable is built from the song and the user's name, and then the
            // song is marked burnt and the hand is refreshed.
            Room.setItemVar(diskID, soundMachineManager.diskVar(Song, _Username));
            soundMachineManager.markBurnt(Song.ID);
            refreshHand("update");
        }

        /// <summary>
        /// The machine's playlist and how far it has played since it was set, in tenths of a
        /// second. A sound machine plays it round; a jukebox first drops the songs that have played.
        /// </summary>
        private static List<soundMachineManager.Song> playingList(floorItem Machine, out int playTime)
        {
            List<soundMachineManager.Song> Playlist = soundMachineManager.getPlaylist(Machine.ID);
            // Elapsed time since the playlist started, in tenths of a second; 12.34 s gives 123. A
            // machine seen for the first time starts its clock now.
            long Played = (long)(DateTime.Now - playlistStarted.GetOrAdd(Machine.ID, DateTime.Now)).TotalMilliseconds / 100;
            if (soundMachineManager.isJukebox(Machine.Sprite))
            {
                // A song lasts Length * tenthsPerSlot tenths. Example with a product of 300: at
                // 450 tenths the first song is removed, both here and in storage. The start moves
                // 30,000 ms later, and 150 tenths remain for the next song.
                while (Playlist.Count > 0 && Played >= Playlist[0].Length * soundMachineManager.tenthsPerSlot)
                {
                    Played -= Playlist[0].Length * soundMachineManager.tenthsPerSlot;
                    playlistStarted[Machine.ID] = playlistStarted[Machine.ID].AddMilliseconds(Playlist[0].Length * soundMachineManager.tenthsPerSlot * 100);
                    soundMachineManager.removeFirstFromPlaylist(Machine.ID);
                    Playlist.RemoveAt(0);
                }
                // An empty jukebox starts its next song when it is added.
                if (Playlist.Count == 0)
                {
                    // Without this reset, a song added after a long silence would count the
                    // silence as played time and be dropped at once.
                    playlistStarted[Machine.ID] = DateTime.Now;
                    Played = 0;
                }
            }
            else
            {
                int Total = 0;
                foreach (soundMachineManager.Song Song in Playlist)
                    Total += Song.Length * soundMachineManager.tenthsPerSlot;
                // A sound machine loops its list: with songs totalling 600 tenths, 1450 elapsed
                // gives position 250. An empty list reports 0.
                Played = Total > 0 ? Played % Total : 0;
            }
            playTime = (int)Played;
            return Playlist;
        }
    }
}
