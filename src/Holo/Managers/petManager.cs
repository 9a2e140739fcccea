/*
 * Handles virtual pets that live in nest furniture: whether the feature runs, checking and storing
 * a new pet from a purchase, loading and saving a pet row, how its needs fall over time, and which
 * item sprites count as pet items. Init must run first; until it finds the furniture_pets table,
 * Enabled stays false and createPet, loadPet and savePet do nothing. A purchase code gives the
 * type through getPetType, readPurchase checks the name, race and colour, and createPet inserts
 * the row keyed by the nest's item id. The sprite helpers decide what food suits which type and
 * the starting state of bowls.
 */
using System;
using System.Data;
using System.Globalization;
using Ion.Storage;

namespace Holo.Managers
{
    public static class petManager
    {
        internal const int maxNameLength = 15;
        internal const int maxPetsPerRoom = 10;

        /// <summary>
        /// Highest value of each need; hungryAt and thirstyAt are the levels from which a need
        /// counts as low.
        /// </summary>
        internal const int maxHunger = 6;
        internal const int maxThirst = 3;
        internal const int maxHappiness = 6;
        internal const int hungryAt = 2;
        internal const int thirstyAt = 1;

        /// <summary>
        /// Starting state written for a water bowl that has none.
        /// </summary>
        internal const int fullWaterBowl = 5;
        internal const int emptyFoodBowl = 4;
        internal const string nestSprite = "nest";

        private const int maxRace = 99;
        private const int maxNature = 6;

        // Every two hours without attention costs a need a point.
        private const int hoursPerStep = 2;

        // What a pet says when no text for it is configured.
        private static readonly string[] defaultSayings = new string[]
        {
            "Woef!|Woef woef!|Grrr...|*snuffelt*|*kwispelt*",
            "Miauw!|Prrr... prrr...|*spint*|Mauw?",
            "Snap!|Grrrr...|*klappert met zijn kaken*|*gaapt*"
        };

        /// <summary>
        /// The index into this array is the pet type: 0, 1 and 2.
        /// </summary>
        private static readonly string[] typeNames = new string[] { "dog", "cat", "croc" };

        // The characters a pet's name may hold.
        private const string allowedNameCharacters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-+=?!@:.,$_";

        private static readonly DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly Random Randomizer = new Random();
        private static readonly object randomLock = new object();

        /// <summary>
        /// volatile so a change made by Init is seen by every thread reading Enabled.
        /// </summary>
        private static volatile bool _Enabled = false;
        internal static bool Enabled { get { return _Enabled; } }

        public static void Init()
        {
            // Reset first, so a failed check leaves the feature off.
            _Enabled = false;

            bool tableExists;
            int removed = 0;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                // Looks the table up in the current schema rather than querying it, so a missing
                // table is found without an error.
                tableExists = dbClient.getInt("SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'furniture_pets'") > 0;
                if (tableExists)
                    removed = dbClient.runQueryCount("DELETE furniture_pets FROM furniture_pets LEFT JOIN furniture ON furniture.id = furniture_pets.id WHERE furniture.id IS NULL");
            }

            if (!tableExists)
            {
                //The switch stays off until the table exists.
                Out.WriteError("Pets disabled, the database is missing furniture_pets. Run the pets block at the end of fendevik.txt.");
                return;
            }

            _Enabled = true;
            if (removed > 0) Out.WriteLine("Pets: removed " + removed + " pet(s) whose nest doesn't exist anymore.", Out.logFlags.ImportantAction);
            Out.WriteLine("Pets enabled.", Out.logFlags.ImportantAction);
        }

        // ------------------------------------------------------------------
        //  Creation
        // ------------------------------------------------------------------

        internal static int getPetType(string purchaseCode)
        {
            if (String.IsNullOrEmpty(purchaseCode)) return -1;
            // Only the text after the last space counts: "A1 pet1" gives "pet1" and type 1.
            string Code = purchaseCode.Substring(purchaseCode.LastIndexOf(' ') + 1);

            //'pet0','pet1' and 'pet2' buy a dog, a cat and a croc.
            if (Code.Length != 4 || !Code.StartsWith("pet")) return -1;
            // Any character outside '0'..'2' falls outside 0..2 here, so "pet5" or "petx" returns
            // -1.
            int Digit = Code[3] - '0';
            if (Digit < 0 || Digit >= typeNames.Length) return -1;
            return Digit;
        }

        // A pet's name, type, race and colour as read from a purchase.
        internal sealed class newPet
        {
            internal string Name;
            internal int Type;
            internal int Race;
            internal string Colour;
        }

        /// <summary>
        /// Data holds name, race and colour, split by character 2 or a newline; anything other than
        /// exactly three parts, or a failed check, gives null.
        /// </summary>
        internal static newPet readPurchase(string Data, int Type, string ownerName)
        {
            if (String.IsNullOrEmpty(Data) || Type < 0 || Type >= typeNames.Length) return null;

            string[] Parts = Data.Split(new char[] { Convert.ToChar(2), Convert.ToChar(10) });
            if (Parts.Length != 3) return null;

            if (checkName(Parts[0], ownerName) != 0) return null;

            int Race;
            // NumberStyles.None accepts digits only, with no sign or spaces; the race must be
            // 0..99.
            if (!Int32.TryParse(Parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out Race) || Race < 0 || Race > maxRace) return null;

            string Colour = Parts[2];
            // A leading '#' is optional; the colour is stored as six uppercase hex digits without
            // it.
            if (Colour.StartsWith("#")) Colour = Colour.Substring(1);
            if (!isHexColour(Colour)) return null;

            newPet Pet = new newPet();
            Pet.Name   = Parts[0];
            Pet.Type   = Type;
            Pet.Race   = Race;
            Pet.Colour = Colour.ToUpperInvariant();
            return Pet;
        }

        // 0 = fine, 1 = too long, 2 = empty, 3 = not allowed, 4 = the owner's own name.
        internal static int checkName(string Name, string ownerName)
        {
            if (String.IsNullOrEmpty(Name)) return 2;
            if (Name.Length > maxNameLength) return 1;

            for (int i = 0; i < Name.Length; i++)
            {
                if (allowedNameCharacters.IndexOf(Name[i]) < 0) return 3;
            }

            //No moderator tags, no swearwords, and no pet named after its owner.
            if (Name.IndexOf("MOD-", StringComparison.OrdinalIgnoreCase) >= 0) return 3;
            // Any change made by the swearword filter marks the name as not allowed.
            if (stringManager.filterSwearwords(Name) != Name) return 3;
            if (ownerName != null && String.Equals(Name, ownerName, StringComparison.OrdinalIgnoreCase)) return 4;

            return 0;
        }

        /// <summary>
        /// Runs on the caller's client so it can share the caller's connection; ClearParams drops
        /// parameters the caller already added.
        /// </summary>
        internal static bool createPet(DatabaseClient dbClient, int nestID, newPet Pet)
        {
            if (!(_Enabled && nestID > 0) || Pet == null) return false;

            int Energy, Friendship;
            // Random is not thread safe, so every use shares randomLock. Next's upper bound is
            // exclusive, so both traits fall in 0..6.
            lock (randomLock)
            {
                Energy = Randomizer.Next(0, maxNature + 1);
                Friendship = Randomizer.Next(0, maxNature + 1);
            }
            int Now = Timestamp;

            dbClient.ClearParams();
            dbClient.AddParamWithValue("id", nestID);
            dbClient.AddParamWithValue("name", Pet.Name);
            dbClient.AddParamWithValue("type", Pet.Type);
            dbClient.AddParamWithValue("race", Pet.Race);
            dbClient.AddParamWithValue("colour", Pet.Colour);
            dbClient.AddParamWithValue("energy", Energy);
            dbClient.AddParamWithValue("friendship", Friendship);
            // Birth and the last meal, drink and play all start now, so getStatus reports every
            // need at its maximum.
            dbClient.AddParamWithValue("now", Now);
            // True only when exactly one row went in.
            return dbClient.runQueryCount("INSERT INTO furniture_pets (id,name,type,race,colour,nature_energy,nature_friendship,born,last_eat,last_drink,last_play) VALUES (@id,@name,@type,@race,@colour,@energy,@friendship,@now,@now,@now,@now)") == 1;
        }

        // A row with an unknown type, an empty name or a bad colour is not loaded.
        internal static Holo.Virtual.Rooms.Pets.virtualPet loadPet(int nestID)
        {
            if (!_Enabled) return null;

            DataTable Table;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("id", nestID);
                Table = dbClient.getTable("SELECT name,type,race,colour,nature_energy,nature_friendship,born,last_eat,last_drink,last_play,x,y,z FROM furniture_pets WHERE id = @id LIMIT 1");
            }
            if (Table == null || Table.Rows.Count == 0) return null;

            DataRow Row = Table.Rows[0];
            Holo.Virtual.Rooms.Pets.virtualPet Pet = new Holo.Virtual.Rooms.Pets.virtualPet(nestID);
            Pet.Name           = Convert.ToString(Row["name"]);
            Pet.Type           = Convert.ToInt32(Row["type"]);
            Pet.Race           = Convert.ToInt32(Row["race"]);
            Pet.Colour         = Convert.ToString(Row["colour"]);
            Pet.natureEnergy   = Convert.ToInt32(Row["nature_energy"]);
            Pet.natureFriendship = Convert.ToInt32(Row["nature_friendship"]);
            Pet.Born           = Convert.ToInt32(Row["born"]);
            Pet.lastEat        = Convert.ToInt32(Row["last_eat"]);
            Pet.lastDrink      = Convert.ToInt32(Row["last_drink"]);
            Pet.lastPlay       = Convert.ToInt32(Row["last_play"]);
            Pet.savedX         = Convert.ToInt32(Row["x"]);
            Pet.savedY         = Convert.ToInt32(Row["y"]);
            int Rotation       = Convert.ToInt32(Row["z"]);
            // Rotations outside 0..7 are replaced with 2.
            Pet.savedZ         = (Rotation >= 0 && Rotation <= 7) ? (byte)Rotation : (byte)2;

            // The checks run after every field is read, so a bad row is still read in full before
            // it is rejected.
            if (Pet.Type < 0 || Pet.Type >= typeNames.Length || Pet.Name.Length == 0 || !isHexColour(Pet.Colour)) return null;
            return Pet;
        }

        // Stores the pet's position and when it last ate, drank and played.
        internal static void savePet(Holo.Virtual.Rooms.Pets.virtualPet Pet)
        {
            if (!_Enabled || Pet == null) return;

            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                // Writes the pet's current X, Y and Z2, not the saved values loaded with it.
                dbClient.AddParamWithValue("id", Pet.nestID);
                dbClient.AddParamWithValue("x", Pet.X);
                dbClient.AddParamWithValue("y", Pet.Y);
                dbClient.AddParamWithValue("z", (int)Pet.Z2);
                dbClient.AddParamWithValue("eat", Pet.lastEat);
                dbClient.AddParamWithValue("drink", Pet.lastDrink);
                dbClient.AddParamWithValue("play", Pet.lastPlay);
                dbClient.runQuery("UPDATE furniture_pets SET x = @x,y = @y,z = @z,last_eat = @eat,last_drink = @drink,last_play = @play WHERE id = @id LIMIT 1");
            }
        }

        // ------------------------------------------------------------------
        //  State
        // ------------------------------------------------------------------

        internal static int Timestamp { get { return (int)(DateTime.UtcNow - unixEpoch).TotalSeconds; } }

        // Max, less a point for every two hours since lastTime, never below 0.
        internal static int getStatus(int lastTime, int Max)
        {
            // Whole hours since lastTime; a lastTime in the future gives a negative count and so
            // the full Max.
            long hours = (Timestamp - (long)lastTime) / 3600L;
            if (hours < hoursPerStep) return Max;

            // Seven hours after the last meal with Max 6: 7 / 2 = 3 steps, so 6 - 3 = 3.
            long status = Max - (hours / hoursPerStep);
            return status < 0 ? 0 : (int)status;
        }

        // One of the pet's own lines, picked at random each time it's poked.
        internal static string getSaying(int Type)
        {
            if (Type < 0 || Type >= typeNames.Length) return "";

            string Key = "pet_say_" + typeNames[Type];
            string Sayings = stringManager.getString(Key);
            // A lookup that gives back the key itself or empty text counts as not configured.
            if (Sayings == Key || Sayings.Length == 0) Sayings = defaultSayings[Type];

            string[] Parts = Sayings.Split('|');
            int Pick;
            // Each of the '|'-separated lines has the same chance.
            lock (randomLock) { Pick = Randomizer.Next(0, Parts.Length); }

            // Packet separator characters are replaced with spaces.
            return Parts[Pick].Replace(Convert.ToChar(1), ' ').Replace(Convert.ToChar(2), ' ');
        }

        internal static string roomFullText
        {
            get
            {
                // The Dutch fallback is used when the lookup gives back its own key.
                string Text = stringManager.getString("room_max_pet_limit");
                if (Text == "room_max_pet_limit") Text = "Er staan al te veel huisdieren in deze kamer!";
                return Text;
            }
        }

        // ------------------------------------------------------------------
        //  Sprites
        // ------------------------------------------------------------------

        internal static bool isNest(string Sprite)
        {
            return Sprite == nestSprite;
        }

        internal static bool isWaterBowl(string Sprite)
        {
            // Matches "waterbowl" and any "waterbowl*" variant.
            return Sprite != null && (Sprite == "waterbowl" || Sprite.StartsWith("waterbowl*"));
        }

        // 'toy' followed by one or more digits.
        internal static bool isToy(string Sprite)
        {
            // "toy1" and "toy12" match; "toy" and "toyA" do not.
            if (Sprite == null || Sprite.Length < 4 || !Sprite.StartsWith("toy")) return false;
            for (int i = 3; i < Sprite.Length; i++)
            {
                if (!Char.IsDigit(Sprite[i])) return false;
            }
            return true;
        }

        // Which pet type each food is for; 3 suits every pet.
        internal static int getFoodType(string Sprite)
        {
            switch (Sprite)
            {
                case "petfood1":
                case "goodie1":
                case "goodie1*1":
                case "goodie1*2":
                    return 0;

                case "petfood2":
                case "goodie2":
                    return 1;

                case "petfood4":
                    return 2;

                case "petfood3":
                    return 3;
            }
            return -1;
        }

        internal static bool isFood(string Sprite)
        {
            return getFoodType(Sprite) != -1;
        }

        internal static bool foodSuits(string Sprite, int petType)
        {
            int foodType = getFoodType(Sprite);
            // Type 3 suits every pet; otherwise the food type must equal the pet type, and
            // non-food never suits.
            return foodType == 3 || (foodType != -1 && foodType == petType);
        }

        // Food that is used up in a single meal.
        internal static bool isSingleMeal(string Sprite)
        {
            // Only dog and cat food are used up in one meal; the other two food types keep a
            // state.
            int foodType = getFoodType(Sprite);
            return foodType == 0 || foodType == 1;
        }

        internal static bool isPetFurni(string Sprite)
        {
            return isNest(Sprite) || isFood(Sprite) || isWaterBowl(Sprite) || isToy(Sprite);
        }

        // The state a pet item starts with when it has none.
        internal static string startVar(string Sprite, string Var)
        {
            // An item that already has state keeps it.
            if (!String.IsNullOrEmpty(Var)) return Var;
            if (isWaterBowl(Sprite)) return fullWaterBowl.ToString();
            // Food that lasts several meals starts at "0"; anything else keeps its empty or null
            // state.
            if (isFood(Sprite) && !isSingleMeal(Sprite)) return "0";
            return Var;
        }

        internal static int readState(string Var, int defaultValue)
        {
            int Result;
            // Accepts a sign and surrounding spaces; anything unparsable gives defaultValue.
            if (Int32.TryParse(Var, NumberStyles.Integer, CultureInfo.InvariantCulture, out Result)) return Result;
            return defaultValue;
        }

        private static bool isHexColour(string Colour)
        {
            // Six hex digits with no leading '#', in either case.
            if (Colour == null || Colour.Length != 6) return false;
            for (int i = 0; i < Colour.Length; i++)
            {
                char ch = Colour[i];
                if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F'))) return false;
            }
            return true;
        }
    }
}
