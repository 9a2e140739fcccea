/*
 * Runs the sound machine and jukebox features. It matches furniture sprites to machines, sound
 * sets and song disks, checks and cleans song data and titles sent by the client, builds the
 * client packets, and stores songs, playlists and parked items in the database. A sound set or
 * disk put into a machine stays a furniture row: it moves to roomid -3 with the machine's ID and a
 * slot, and goes back to a hand as roomid 0 with an owner. A song disk carries its song in its
 * var, which diskVar writes and parseDiskVar, diskTitle and songOfDisk read back. Each database
 * method opens and disposes its own client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

using Eucalypt;
using Holo.Source;
using Holo.Source.GameConnectionSystem;

using Ion.Storage;

using MySql.Data;
using MySql.Data.MySqlClient;

namespace Holo.Managers
{
    public static class soundMachineManager
    {
        #region CONSTANTS / SPRITE MATCHING

        internal const int setSlots = 4;            // slots in a sound machine
        internal const int samplesPerSet = 9;       // samples per sound_set furniture
        internal const int channelCount = 4;        // playback channels in the client
        /// <summary>
        /// parseSongData applies this cap both to each single note length and to the running sum of
        /// each channel.
        /// </summary>
        internal const int maxSongSlots = 150;      // length limit of a song
        internal const int playlistLimit = 5;       // songs per playlist
        internal const int jukeboxSlots = 10;       // disk slots of a jukebox
        internal const int jukeboxPlaylistLimit = 9;
        internal const int maxSongs = 50;
        internal const int maxTitleLength = 100;
        internal const int insideMachine = -3;      // roomid parked furni is kept under
        internal const int tenthsPerSlot = 20;
        internal const string diskSprite = "song_disk";
        /// <summary>
        /// Being static, this one lock serializes putInMachine calls for every machine, not per
        /// machine.
        /// </summary>
        private static readonly object slotLock = new object();   // held from a slot's check to its filling

        /// <summary>
        /// Sprites are matched by prefix, so any sprite starting with sound_machine counts, and a
        /// null sprite matches nothing.
        /// </summary>
        internal static bool isSoundMachine(string Sprite)
        {
            return Sprite != null && Sprite.StartsWith("sound_machine");
        }

        internal static bool isJukebox(string Sprite)
        {
            return Sprite != null && Sprite.StartsWith("jukebox");
        }

        internal static bool isSoundFurni(string Sprite)
        {
            return isSoundMachine(Sprite) || isJukebox(Sprite);
        }

        internal static bool isSongDisk(string Sprite)
        {
            // Unlike the machine checks, a disk needs the exact sprite name.
            return Sprite == diskSprite;
        }

        /// <summary>the sound set number of a sound_set_* sprite; 0 when it is not a sound set</summary>
        internal static int soundSetOf(string Sprite)
        {
            // The prefix "sound_set_" is ten characters long, so Substring(10) is the number after
            // it: "sound_set_12" gives 12, while "sound_set_0" or "sound_set_x" give 0.
            if (Sprite == null || !Sprite.StartsWith("sound_set_")) return 0;
            int Set;
            if (int.TryParse(Sprite.Substring(10), out Set) && Set > 0) return Set;
            return 0;
        }

        /// <summary>the sound set a sample pack ID belongs to, each set has nine packs</summary>
        internal static int setOfSample(int sampleID)
        {
            // Integer division groups the IDs in nines: samples 1 to 9 give set 1, 10 to 18 give
            // set 2, and 19 gives set 3.
            return 1 + (sampleID - 1) / samplesPerSet;
        }

        /// <summary>
        /// parses the client's song data format: channel:instrument,length;instrument,length:channel:...
        /// the longest channel gives the length of the song, the sets used are added to Sets
        /// </summary>
        internal static bool parseSongData(string Data, out int Length, List<int> Sets)
        {
            Length = 0;
            if (Data == null) return false;
            // Empty data is valid and means a song of length 0 with no sets.
            if (Data.Length == 0) return true;

            List<string> Parts = new List<string>(Data.Split(':'));
            // A trailing ':' leaves an empty last part, which is dropped before counting. For
            // example, "1:3,4;5,2:2:10,6:" becomes four parts, "1", "3,4;5,2", "2" and "10,6".
            if (Parts.Count > 0 && Parts[Parts.Count - 1].Length == 0) Parts.RemoveAt(Parts.Count - 1);
            // The parts must come in label/notes pairs, so there are 1 to 4 channels (2 to 8
            // parts, even count).
            if (Parts.Count < 2 || Parts.Count > 8 || Parts.Count % 2 != 0) return false;

            for (int i = 0; i < Parts.Count; i += 2)
            {
                // Channel labels must read "1", "2", and so on, in order. A missing or reordered
                // channel rejects the whole song.
                if (Parts[i] != (i / 2 + 1).ToString()) return false;
                // A channel with no notes is allowed and adds nothing to the length.
                if (Parts[i + 1].Length == 0) continue;

                int channelLength = 0;
                foreach (string Note in Parts[i + 1].Split(';'))
                {
                    string[] Values = Note.Split(',');
                    // isPlainNumber allows only up to six digits, so the TryParse calls below
                    // cannot overflow. Any empty note, such as one from a trailing ';', fails
                    // here.
                    if (Values.Length != 2 || !isPlainNumber(Values[0]) || !isPlainNumber(Values[1])) return false;
                    int Instrument, Value;
                    if (!int.TryParse(Values[0], out Instrument) || !int.TryParse(Values[1], out Value)) return false;
                    if (Value < 1 || Value > maxSongSlots) return false;

                    channelLength += Value;
                    if (channelLength > maxSongSlots) return false;
                    // Instrument 0 adds no set. In the example above, instruments 3 and 5 add set
                    // 1 and instrument 10 adds set 2, so Sets ends as [1,2].
                    if (Instrument > 0 && Sets != null && !Sets.Contains(setOfSample(Instrument))) Sets.Add(setOfSample(Instrument));
                }
                // The song length is the longest channel. In the example, channel 1 is 4+2=6 and
                // channel 2 is 6, so Length is 6.
                if (channelLength > Length) Length = channelLength;
            }
            return true;
        }

        /// <summary>only plain digits, one to six of them</summary>
        private static bool isPlainNumber(string Value)
        {
            // Signs, spaces and empty strings are refused here, which int.TryParse alone would
            // accept or handle differently.
            if (Value.Length < 1 || Value.Length > 6) return false;
            foreach (char c in Value) if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>titles are showed in other clients, strip control characters and swearwords, keep it in one line</summary>
        internal static string cleanTitle(string Title)
        {
            if (Title == null) return "";

            StringBuilder Sb = new StringBuilder();
            foreach (char c in Title)
            {
                // Dropping every character below 32 also removes char 2, which ends string fields
                // in the packets, and '\n', which separates the fields of a disk var.
                if (c < 32 || c == 127) continue;
                Sb.Append(c);
            }

            string Clean = stringManager.filterSwearwords(Sb.ToString()).Trim();
            // The cap applies after filtering, and trimming again removes any space left at the
            // cut.
            if (Clean.Length > maxTitleLength) Clean = Clean.Substring(0, maxTitleLength).Trim();
            return Clean;
        }

        #endregion

        #region PACKETS

        /// <summary>
        /// A row of soundmachine_songs. Author comes from the users join and stays "" when no user
        /// row matches.
        /// </summary>
        internal class Song
        {
            internal int ID;
            internal int userID;
            internal int machineID;
            internal string Author = "";
            internal string Title;
            internal int Length;
            internal string Data;
            internal bool isBurnt;
        }

        /// <summary>a disk in a jukebox slot with its song</summary>
        internal class JukeboxDisk
        {
            internal int itemID;
            internal int Slot;
            internal Song Song;
        }

        /// <summary>"Dl" the title and data of a song</summary>
        internal static string songInfoPacket(Song S)
        {
            // Each string field ends with char 2, so a title must not contain one; cleanTitle
            // takes care of that.
            return "Dl" + Encoding.encodeVL64(S.ID) + S.Title + Convert.ToChar(2) + S.Data + Convert.ToChar(2);
        }

        /// <summary>"EB" Loadsongslist</summary>
        internal static string songListPacket(List<Song> Songs)
        {
            StringBuilder Sb = new StringBuilder("EB" + Encoding.encodeVL64(Songs.Count));
            foreach (Song S in Songs)
                Sb.Append(Encoding.encodeVL64(S.ID) + Encoding.encodeVL64(S.Length) + S.Title + Convert.ToChar(2) + Encoding.encodeVL64(S.isBurnt ? 1 : 0));
            return Sb.ToString();
        }

        /// <summary>"EC" Loadsongsplaylist</summary>
        internal static string playlistPacket(int playTime, List<Song> Playlist)
        {
            StringBuilder Sb = new StringBuilder("EC" + Encoding.encodeVL64(playTime) + Encoding.encodeVL64(Playlist.Count));
            foreach (Song S in Playlist)
                Sb.Append(Encoding.encodeVL64(S.ID) + Encoding.encodeVL64(S.Length) + S.Title + Convert.ToChar(2) + S.Author + Convert.ToChar(2));
            return Sb.ToString();
        }

        /// <summary>"Dm" Initialisemembranesamples: the packs the machine has, every channel has all 9 samples</summary>
        internal static string machineSetsPacket(int[] Sets)
        {
            int Given = 0;
            StringBuilder SetList = new StringBuilder();
            for (int Channel = 1; Channel <= channelCount; Channel++)
            {
                // Sets is indexed by channel, as getMachineSets returns it; index 0 is never read.
                int Set = Sets[Channel];
                if (Set <= 0) continue;

                Given++;
                SetList.Append(Encoding.encodeVL64(Channel) + Encoding.encodeVL64(Set) + Encoding.encodeVL64(samplesPerSet));
                // The nine sample IDs of a set follow from its number. Set 3 gives First =
                // (3-1)*9+1 = 19, so samples 19 to 27 are sent.
                int First = (Set - 1) * samplesPerSet + 1;
                for (int Sample = First; Sample < First + samplesPerSet; Sample++) SetList.Append(Encoding.encodeVL64(Sample));
            }
            // The channel total is always 4, and Given counts only the channels that hold a set.
            // Because Given is only known after the loop, it goes ahead of the list.
            return "Dm" + Encoding.encodeVL64(channelCount) + Encoding.encodeVL64(Given) + SetList.ToString();
        }

        /// <summary>"Dn" initialiseloungesamples, the sound sets on the user</summary>
        internal static string handSetsPacket(List<int> Sets)
        {
            StringBuilder Sb = new StringBuilder("Dn" + Encoding.encodeVL64(Sets.Count));
            foreach (int Set in Sets) Sb.Append(Encoding.encodeVL64(Set));
            return Sb.ToString();
        }

        /// <summary>"EN" Loadjukeboxdisks</summary>
        internal static string jukeboxDisksPacket(List<JukeboxDisk> Disks)
        {
            // The slot count sent is always the full 10, whatever number of disks are inside.
            StringBuilder Sb = new StringBuilder("EN" + Encoding.encodeVL64(jukeboxSlots) + Encoding.encodeVL64(Disks.Count));
            foreach (JukeboxDisk D in Disks)
                Sb.Append(Encoding.encodeVL64(D.Slot) + Encoding.encodeVL64(D.Song.ID) + Encoding.encodeVL64(D.Song.Length)
                    + D.Song.Title + Convert.ToChar(2) + D.Song.Author + Convert.ToChar(2));
            return Sb.ToString();
        }

        /// <summary>a song disk in the user's hand</summary>
        internal class HandDisk
        {
            internal int itemID;
            internal string Title;
        }

        /// <summary>"EM" Loadloungebox, the song disks in the user's hand</summary>
        internal static string handDisksPacket(List<HandDisk> Disks)
        {
            StringBuilder Sb = new StringBuilder("EM" + Encoding.encodeVL64(Disks.Count));
            foreach (HandDisk D in Disks) Sb.Append(Encoding.encodeVL64(D.itemID) + D.Title + Convert.ToChar(2));
            return Sb.ToString();
        }

        /// <summary>"EO" Addjukeboxdisk</summary>
        internal static string jukeboxSongAddedPacket(Song S)
        {
            return "EO" + Encoding.encodeVL64(S.ID) + Encoding.encodeVL64(S.Length) + S.Title + Convert.ToChar(2) + S.Author + Convert.ToChar(2);
        }

        #endregion

        #region SONG DISK VAR

        /// <summary>
        /// A song disk stores its song: songid author \n day \n month \n year \n songlength \n title
        /// </summary>
        internal static string diskVar(Song S, string Author)
        {
            // The date is today's date at the time the disk is written, not the song's creation
            // date.
            DateTime Now = DateTime.Today;
            // The encoded song ID is followed directly by the author's name. The fields after it
            // are split by '\n', so readers find the title at index 5 of the text.
            return Encoding.encodeVL64(S.ID) + Author + "\n" + Now.Day.ToString() + "\n" + Now.Month.ToString()
                + "\n" + Now.Year.ToString() + "\n" + S.Length.ToString() + "\n" + S.Title;
        }

        /// <summary>reads the song ID and the text of a disk var, false when the disk has no song</summary>
        internal static bool parseDiskVar(string Var, out int songID, out string Text)
        {
            songID = 0;
            Text = "";
            if (string.IsNullOrEmpty(Var)) return false;
            try
            {
                // The var is read with the client packet reader: first a VL64 song ID, then the
                // rest as text. A malformed var counts as no song.
                clientPacketReader Reader = new clientPacketReader("__" + Var);
                songID = Reader.readVL64();
                Text = Reader.readRest();
            }
            catch (malformedPacketException) { return false; }
            // A song ID of 0 or below means the disk holds no song, even when the reading
            // succeeded.
            return songID > 0;
        }

        internal static string diskTitle(string Var)
        {
            int songID;
            string Text;
            if (!parseDiskVar(Var, out songID, out Text)) return "";

            // The text lines are author, day, month, year, length and title. Fewer than six lines
            // gives an empty title.
            string[] Lines = Text.Split('\n');
            if (Lines.Length < 6) return "";
            // Any extra lines beyond index 5 are joined back into the title with spaces.
            return string.Join(" ", Lines, 5, Lines.Length - 5);
        }

        internal static int songOfDisk(string Var)
        {
            int songID;
            string Text;
            return parseDiskVar(Var, out songID, out Text) ? songID : 0;
        }

        /// <summary>what a disk renders as: its item ID and its song ID</summary>
        internal static string stripExtra(int itemID, string Var)
        {
            // The disk shows as item ID and song ID, each ended by char 30. A disk without a song
            // shows song ID 0.
            return itemID.ToString() + Convert.ToChar(30) + songOfDisk(Var).ToString() + Convert.ToChar(30);
        }

        #endregion

        #region SONG DATABASE

        internal static Song getSong(int songID)
        {
            // IDs of 0 or below give null without querying, which is how callers treat a disk with
            // no song.
            if (songID <= 0) return null;
            using (DatabaseClient DB = Eucalypt.dbManager.GetClient())
            {
                DB.AddParamWithValue("id", songID);
                DataTable Table = DB.getTable("SELECT s.id,s.userid,s.machineid,s.title,s.length,s.data,s.burnt,u.name FROM soundmachine_songs s LEFT JOIN users u ON u.id = s.userid WHERE s.id = @id LIMIT 1");
                if (Table.Rows.Count == 0) return null;
                return readSong(Table.Rows[0]);
            }
        }

        private static Song readSong(DataRow Row)
        {
            Song S = new Song();
            S.ID = Convert.ToInt32(Row["id"]);
            S.userID = Convert.ToInt32(Row["userid"]);
            S.machineID = Convert.ToInt32(Row["machineid"]);
            S.Title = Convert.ToString(Row["title"]);
            S.Length = Convert.ToInt32(Row["length"]);
            S.Data = Convert.ToString(Row["data"]);
            // The burnt column is compared as text, so only a stored '1' marks a song burnt.
            S.isBurnt = Convert.ToString(Row["burnt"]) == "1";
            // Rows read without a name column, or with no matching user, keep the default empty
            // Author.
            if (Row.Table.Columns.Contains("name") && Row["name"] != DBNull.Value) S.Author = Convert.ToString(Row["name"]);
            return S;
        }

        /// <summary>the songs saved on a machine</summary>
        internal static List<Song> getSongs(int machineID)
        {
            List<Song> Songs = new List<Song>();
            using (DatabaseClient DB = Eucalypt.dbManager.GetClient())
            {
                DB.AddParamWithValue("machineid", machineID);
                DataTable Table = DB.getTable("SELECT s.id,s.userid,s.machineid,s.title,s.length,s.data,s.burnt,u.name FROM soundmachine_songs s LEFT JOIN users u ON u.id = s.userid WHERE s.machineid = @machineid ORDER BY s.id ASC");
                foreach (DataRow Row in Table.Rows) Songs.Add(readSong(Row));
            }
            return Songs;
        }

        internal static int countSongs(int machineID)
        {
            using (DatabaseClient DB = Eucalypt.dbManager.GetClient())
            {
                DB.AddParamWithValue("machineid", machineID);
                return DB.getInt("SELECT COUNT(*) FROM soundmachine_songs WHERE machineid = @machineid");
            }
        }

        internal static int addSong(int userID, int machineID, string Title, int Length, string Data)
        {
            using (DatabaseClient DB = Eucalypt.dbManager.GetClient())
            {
                DB.AddParamWithValue("userid", userID);
                DB.AddParamWithValue("machineid", machineID);
                DB.AddParamWithValue("title", Title);
                DB.AddParamWithValue("length", Length);
                DB.AddParamWithValue("data", Data);
                // Returns the new song's row ID. New rows leave burnt to the table default, which
                // saveSong needs to be '0' for later edits.
                return DB.insertAndGetID("INSERT INTO soundmachine_songs (userid,machineid,title,length,data) VALUES (@userid,@machineid,@title,@length,@data)");
            }
        }

        /// <summary>burnt songs cannot be edited anymore</summary>
        internal static bool saveSong(int songID, string Title, int Length, string Data)
        {
            using (DatabaseClient DB = Eucalypt.dbManager.GetClient())
            {
                DB.AddParamWithValue("id", songID);
                DB.AddParamWithValue("title", Title);
                DB.AddParamWithValue("length", Length);
                DB.AddParamWithValue("data", Data);
                // The burnt = '0' condition makes the update skip burnt songs. So false means
                // either that there is no such song or that it is burnt.
                return DB.runQueryCount("UPDATE soundmachine_songs SET title = @title,length = @length,data = @data WHERE id = @id AND burnt = '0' LIMIT 1") == 1;
            }
        }

        /// <summary>a user cannot burn two songs with the same title</summary>
        internal static bool burnedTitleTaken(int userID, string Title, int exceptSongID)
        {
            using (DatabaseClient DB = Eucalypt.dbManager.GetClient())
            {
                DB.AddParamWithValue("userid", userID);
                DB.AddParamWithValue("title", Title);
                DB.AddParamWithValue("id", exceptSongID);
                // exceptSongID leaves out the song being checked, so renaming or re-burning a song
                // does not clash with itself.
                return DB.findsResult("SELECT id FROM soundmachine_songs WHERE userid = @userid AND title = @title AND burnt = '1' AND id <> @id LIMIT 1");
            }
        }

        internal static void deleteSong(int songID, int machineID)
        {
            using (DatabaseClient DB = Eucalypt.dbManager.GetClient())
            {
                DB.AddParamWithValue("id", songID);
                DB.AddParamWithValue("machineid", machineID);
                // burnt songs leave the machine card but stay owned by the user
                DB.runQuery("UPDATE soundmachine_songs SET machineid = '0' WHERE id = @id AND machineid = @machineid AND burnt = '1' LIMIT 1");
                // Only one of these two statements can match, depending on the burnt flag. A burnt
                // song is detached with machineid 0 rather than deleted.
                DB.runQuery("DELETE FROM soundmachine_songs WHERE id = @id AND machineid = @machineid AND burnt = '0' LIMIT 1");
                // Playlist entries of the song on this machine are removed in both cases.
                DB.runQuery("DELETE FROM soundmachine_playlists WHERE machineid = @machineid AND songid = @id");
            }
        }

        internal static void markBurnt(int songID)
        {
            using (DatabaseClient DB = Eucalypt.dbManager.GetClient())
            {
                DB.AddParamWithValue("id", songID);
                // Nothing checks the current flag, and once set, no method in this class sets it
                // back to '0'.
                DB.runQuery("UPDATE soundmachine_songs SET burnt = '1' WHERE id = @id LIMIT 1");
            }
        }

        #endregion

        #region PLAYLISTS

        internal static List<Song> getPlaylist(int machineID)
        {
            List<Song> Playlist = new List<Song>();
            using (DatabaseClient DB = Eucalypt.dbManager.GetClient())
            {
                DB.AddParamWithValue("machineid", machineID);
                // The inner join drops playlist rows whose song row no longer exists. The left
                // join keeps songs without a user, and rows come back in pos order.
                DataTable Table = DB.getTable("SELECT s.id,s.userid,s.machineid,s.title,s.length,s.data,s.burnt,u.name FROM soundmachine_playlists p INNER JOIN soundmachine_songs s ON s.id = p.songid LEFT JOIN users u ON u.id = s.userid WHERE p.machineid = @machineid ORDER BY p.pos ASC");
                foreach (DataRow Row in Table.Rows) Playlist.Add(readSong(Row));
            }
            return Playlist;
        }

        /// <summary>replaces the whole playlist</summary>
        internal static void setPlaylist(int machineID, List<int> songIDs)
        {
            using (DatabaseClient DB = Eucalypt.dbManager.GetClient())
            {
                DB.AddParamWithValue("machineid", machineID);
                // All old rows are removed first, so an empty list clears the playlist.
                DB.runQuery("DELETE FROM soundmachine_playlists WHERE machineid = @machineid");
                for (int i = 0; i < songIDs.Count; i++)
                {
                    // Parameters are cleared and re-added because they stay on the client between
                    // queries. Positions run from 0 to count-1.
                    DB.ClearParams();
                    DB.AddParamWithValue("machineid", machineID);
                    DB.AddParamWithValue("songid", songIDs[i]);
                    DB.AddParamWithValue("pos", i);
                    DB.runQuery("INSERT INTO soundmachine_playlists (machineid,songid,pos) VALUES (@machineid,@songid,@pos)");
                }
            }
        }

        internal static void addToPlaylist(int machineID, int songID)
        {
            using (DatabaseClient DB = Eucalypt.dbManager.GetClient())
            {
                DB.AddParamWithValue("machineid", machineID);
                DB.AddParamWithValue("songid", songID);
                // The next position follows the highest one: positions 0, 1, 2 give 3, and an
                // empty playlist gives 0. The machineid and songid parameters stay set for the
                // insert.
                int Pos = DB.getInt("SELECT IFNULL(MAX(pos) + 1,0) FROM soundmachine_playlists WHERE machineid = @machineid");
                DB.AddParamWithValue("pos", Pos);
                DB.runQuery("INSERT INTO soundmachine_playlists (machineid,songid,pos) VALUES (@machineid,@songid,@pos)");
            }
        }

        /// <summary>removes the first song of the playlist</summary>
        internal static void removeFirstFromPlaylist(int machineID)
        {
            using (DatabaseClient DB = Eucalypt.dbManager.GetClient())
            {
                DB.AddParamWithValue("machineid", machineID);
                // The lowest pos is the song at the head of the playlist.
                DB.runQuery("DELETE FROM soundmachine_playlists WHERE machineid = @machineid ORDER BY pos ASC LIMIT 1");
            }
        }

        /// <summary>removed from the playlist, the song still stays in the song list</summary>
        internal static void removeFromPlaylist(int machineID, int songID)
        {
            using (DatabaseClient DB = Eucalypt.dbManager.GetClient())
            {
                DB.AddParamWithValue("machineid", machineID);
                DB.AddParamWithValue("songid", songID);
                // Every entry of the song on this machine is removed, including any repeats.
                DB.runQuery("DELETE FROM soundmachine_playlists WHERE machineid = @machineid AND songid = @songid");
            }
        }

        internal static void clearPlaylist(int machineID)
        {
            using (DatabaseClient DB = Eucalypt.dbManager.GetClient())
            {
                DB.AddParamWithValue("machineid", machineID);
                DB.runQuery("DELETE FROM soundmachine_playlists WHERE machineid = @machineid");
            }
        }

        #endregion

        #region SAMPLE SETS

        /// <summary>
        /// the four sample packs a machine has, parked packs are kept with roomid -3
        /// and the slot is the channel.
        /// </summary>
        internal static int[] getMachineSets(int machineID)
        {
            int[] Sets = new int[channelCount + 1]; // [1] to [4] are channels, 0 is nothing

            using (DatabaseClient DB = Eucalypt.dbManager.GetClient())
            {
                DB.AddParamWithValue("machineid", machineID);
                // Parked items are found by roomid -3 and this machine's ID.
                DataTable Table = DB.getTable("SELECT tid,soundmachine_slot FROM furniture WHERE roomid = '" + insideMachine.ToString() + "' AND soundmachine_machineid = @machineid");

                foreach (DataRow Row in Table.Rows)
                {
                    int Slot;
                    // Rows with a null, non-numeric or out-of-range slot are skipped, so the array
                    // only fills positions 1 to 4.
                    if (Row["soundmachine_slot"] == DBNull.Value || !int.TryParse(Convert.ToString(Row["soundmachine_slot"]), out Slot) || Slot < 1 || Slot > channelCount) continue;

                    int Set = soundSetOf(catalogueManager.getTemplate(Convert.ToInt32(Row["tid"])).Sprite);
                    // Items that are not sound sets are ignored. If two sets share a slot, the
                    // later row overwrites the earlier one.
                    if (Set > 0) Sets[Slot] = Set;
                }
            }
            return Sets;
        }

        /// <summary>sample sets sitting on the user, itemID/set pairs</summary>
        internal static List<KeyValuePair<int, int>> getHandSets(int userID)
        {
            List<KeyValuePair<int, int>> Sets = new List<KeyValuePair<int, int>>();

            using (DatabaseClient DB = Eucalypt.dbManager.GetClient())
            {
                DB.AddParamWithValue("userid", userID);
                // roomid 0 with the user as owner is what "in the hand" means throughout this
                // class.
                DataTable Table = DB.getTable("SELECT id,tid FROM furniture WHERE ownerid = @userid AND roomid = '0' ORDER BY id ASC");

                foreach (DataRow Row in Table.Rows)
                {
                    int Set = soundSetOf(catalogueManager.getTemplate(Convert.ToInt32(Row["tid"])).Sprite);
                    // Each pair is the furniture row ID and its set number, in row ID order.
                    if (Set > 0) Sets.Add(new KeyValuePair<int, int>(Convert.ToInt32(Row["id"]), Set));
                }
            }
            return Sets;
        }

        /// <summary>moves an item from the user's hand into a free slot of a machine</summary>
        internal static bool putInMachine(int itemID, int userID, int machineID, int Slot)
        {
            // The slot check and the update run under the lock, so two calls cannot both see the
            // same slot as empty.
            lock (slotLock)
            using (DatabaseClient DB = Eucalypt.dbManager.GetClient())
            {
                DB.AddParamWithValue("machineid", machineID);
                DB.AddParamWithValue("slot", Slot);
                // The slot must be empty. The lock keeps a second call from passing this check
                // before the first one's update has run.
                if (DB.findsResult("SELECT id FROM furniture WHERE roomid = '" + insideMachine.ToString() + "' AND soundmachine_machineid = @machineid AND soundmachine_slot = @slot LIMIT 1")) return false;

                DB.AddParamWithValue("id", itemID);
                DB.AddParamWithValue("userid", userID);
                // The item must still be owned by this user and sit in their hand. Otherwise
                // nothing changes and the call returns false, leaving the slot empty.
                return DB.runQueryCount("UPDATE furniture SET roomid = '" + insideMachine.ToString() + "',soundmachine_machineid = @machineid,soundmachine_slot = @slot WHERE id = @id AND ownerid = @userid AND roomid = '0' LIMIT 1") == 1;
            }
        }

        /// <summary>returns the itemID on success, 0 when there is nothing to take out or the machine has no owner</summary>
        internal static int takeFromMachine(int machineID, int Slot, out int ownerID)
        {
            ownerID = 0;
            using (DatabaseClient DB = Eucalypt.dbManager.GetClient())
            {
                DB.AddParamWithValue("machineid", machineID);
                DB.AddParamWithValue("slot", Slot);
                // getInt is taken to give 0 when the slot is empty, which the check below treats
                // as nothing to take out.
                int itemID = DB.getInt("SELECT id FROM furniture WHERE roomid = '" + insideMachine.ToString() + "' AND soundmachine_machineid = @machineid AND soundmachine_slot = @slot LIMIT 1");

                // ownerID is the machine's owner, not the caller's, and it is passed out even when
                // the method returns 0.
                ownerID = DB.getInt("SELECT ownerid FROM furniture WHERE id = @machineid LIMIT 1");
                if (itemID <= 0 || ownerID <= 0) return 0;

                DB.AddParamWithValue("id", itemID);
                DB.AddParamWithValue("ownerid", ownerID);
                // The item goes to the machine owner's hand, and its slot columns are cleared.
                // Repeating the inside-machine condition means a second take of the same item
                // updates no row and gets 0.
                if (DB.runQueryCount("UPDATE furniture SET roomid = '0',ownerid = @ownerid,soundmachine_machineid = NULL,soundmachine_slot = NULL WHERE id = @id AND roomid = '" + insideMachine.ToString() + "' AND soundmachine_machineid = @machineid LIMIT 1") != 1) return 0;
                return itemID;
            }
        }

        #endregion

        #region DISKS

        /// <summary>
        /// disks in a jukebox, each with its song. Disks in an invalid slot or without a song are left out.
        /// </summary>
        internal static List<JukeboxDisk> getJukeboxDisks(int jukeboxID)
        {
            List<JukeboxDisk> Disks = new List<JukeboxDisk>();

            DataTable Table;
            // The connection is released before the loop, because getSong opens its own client for
            // each disk.
            using (DatabaseClient DB = Eucalypt.dbManager.GetClient())
            {
                DB.AddParamWithValue("machineid", jukeboxID);
                Table = DB.getTable("SELECT id,tid,var,soundmachine_slot FROM furniture WHERE roomid = '" + insideMachine.ToString() + "' AND soundmachine_machineid = @machineid ORDER BY soundmachine_slot ASC");
            }

            foreach (DataRow Row in Table.Rows)
            {
                if (!isSongDisk(catalogueManager.getTemplate(Convert.ToInt32(Row["tid"])).Sprite)) continue;

                int Slot;
                // Jukebox slots run from 1 to 10, unlike the four machine slots.
                if (Row["soundmachine_slot"] == DBNull.Value || !int.TryParse(Convert.ToString(Row["soundmachine_slot"]), out Slot) || Slot < 1 || Slot > jukeboxSlots) continue;

                // A disk whose var has no song, or whose song row is gone, gets null here and is
                // left out.
                Song S = getSong(songOfDisk(Convert.ToString(Row["var"])));
                if (S == null) continue;

                JukeboxDisk D = new JukeboxDisk();
                D.itemID = Convert.ToInt32(Row["id"]);
                D.Slot = Slot;
                D.Song = S;
                Disks.Add(D);
            }

            return Disks;
        }

        /// <summary>song disks sitting on the user</summary>
        internal static List<HandDisk> getHandDisks(int userID)
        {
            List<HandDisk> Disks = new List<HandDisk>();

            using (DatabaseClient DB = Eucalypt.dbManager.GetClient())
            {
                DB.AddParamWithValue("userid", userID);
                DataTable Table = DB.getTable("SELECT id,tid,var FROM furniture WHERE ownerid = @userid AND roomid = '0' ORDER BY id ASC");

                foreach (DataRow Row in Table.Rows)
                {
                    if (!isSongDisk(catalogueManager.getTemplate(Convert.ToInt32(Row["tid"])).Sprite)) continue;

                    string Var = Convert.ToString(Row["var"]);
                    // Song disks whose var holds no song are not listed.
                    if (songOfDisk(Var) <= 0) continue;

                    HandDisk D = new HandDisk();
                    D.itemID = Convert.ToInt32(Row["id"]);
                    D.Title = diskTitle(Var);
                    Disks.Add(D);
                }
            }
            return Disks;
        }

        /// <summary>the var of a song disk in the user's hand, null when it is not there or not a song disk</summary>
        internal static string getHandDiskVar(int itemID, int userID)
        {
            using (DatabaseClient DB = Eucalypt.dbManager.GetClient())
            {
                DB.AddParamWithValue("id", itemID);
                DB.AddParamWithValue("userid", userID);
                DataTable Table = DB.getTable("SELECT tid,var FROM furniture WHERE id = @id AND ownerid = @userid AND roomid = '0' LIMIT 1");
                // The item must be this user's, be in their hand and have the song disk sprite.
                // Otherwise the method returns null.
                if (Table.Rows.Count == 0 || !isSongDisk(catalogueManager.getTemplate(Convert.ToInt32(Table.Rows[0]["tid"])).Sprite)) return null;
                return Convert.ToString(Table.Rows[0]["var"]);
            }
        }

        #endregion
    }
}
