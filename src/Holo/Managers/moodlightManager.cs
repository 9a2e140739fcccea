/*
 * Keeps each room dimmer lamp's state string and its three colour presets valid, and stores the
 * presets per lamp in furniture_moodlight. parsePreset and parseState check text before use and
 * turn it into a Preset; presetString and stateString write text back in the same comma form.
 * loadPresets creates the lamp's row on first use and replaces unreadable slots with the default,
 * savePreset writes one slot, setRoom makes sure a row exists before moving it, and presetsPacket
 * builds the client message from the loaded presets.
 */
using System;
using System.Data;
using System.Text;
using Ion.Storage;

namespace Holo.Managers
{
    public static class moodlightManager
    {
        internal const string Sprite = "roomdimmer";

        /// <summary>
        /// Matches the three preset_1..preset_3 columns; slot numbers run 1..presetCount.
        /// </summary>
        internal const int presetCount = 3;
        internal const int minStrength = 77;
        internal const int maxStrength = 255;

        /// <summary>
        /// Effect 1, black and full strength; it passes parsePreset, so it serves as the fallback
        /// slot.
        /// </summary>
        private const string defaultPreset = "1,#000000,255";

        // ------------------------------------------------------------------
        //  The lamp's state:  <on/off>,<selected preset>,<effect>,<hex>,<strength>
        // ------------------------------------------------------------------
        //
        //   [0]  1 = off, 2 = on
        //   [1]  index into the three presets, 1..3
        //   [2]  effect, 1..2
        //   [3]  hex colour with a leading '#'
        //   [4]  strength, 77..255

        internal struct Preset
        {
            internal int Effect;
            internal string Colour;     //'#' followed by six hex digits, upper case
            internal int Strength;
        }

        internal static bool isMoodlight(string itemSprite)
        {
            return itemSprite == Sprite;
        }

        internal static bool isValidColour(string Colour)
        {
            // Requires exactly '#' plus six hex digits in either case; parsePreset uppercases
            // afterwards.
            if (Colour == null || Colour.Length != 7 || Colour[0] != '#') return false;
            for (int i = 1; i < Colour.Length; i++)
            {
                char c = Colour[i];
                if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f'))) return false;
            }
            return true;
        }

        internal static bool isValidPreset(int Effect, string Colour, int Strength)
        {
            return Effect >= 1 && Effect <= 2 && Strength >= minStrength && Strength <= maxStrength && isValidColour(Colour);
        }

        // "1,#000000,255" -- effect, colour, strength.
        internal static bool parsePreset(string Value, out Preset Result)
        {
            Result = new Preset();
            if (Value == null) return false;

            string[] Parts = Value.Split(',');
            if (Parts.Length != 3) return false;

            string Colour = Parts[1].Trim();
            if (!Colour.StartsWith("#")) Colour = "#" + Colour;

            int Effect, Strength;
            if (!int.TryParse(Parts[0].Trim(), out Effect)) return false;
            if (!int.TryParse(Parts[2].Trim(), out Strength)) return false;
            if (!isValidPreset(Effect, Colour, Strength)) return false;

            Result.Effect = Effect;
            Result.Colour = Colour.ToUpperInvariant();
            Result.Strength = Strength;
            return true;
        }

        internal static string presetString(Preset Value)
        {
            // Writes the same comma form that parsePreset reads.
            return Value.Effect + "," + Value.Colour + "," + Value.Strength;
        }

        // "2,1,2,#E19E23,255" -- a corrupt state is simply not on.
        internal static bool parseState(string Var, out bool isOn, out int presetID, out Preset Light)
        {
            isOn = false;
            presetID = 1;
            Light = new Preset();
            if (Var == null) return false;

            string[] Parts = Var.Split(',');
            if (Parts.Length != 5 || (Parts[0] != "1" && Parts[0] != "2")) return false;
            if (!int.TryParse(Parts[1], out presetID) || presetID < 1 || presetID > presetCount) return false;
            // The last three parts are joined back and checked as a preset, so the state and
            // preset rules stay the same.
            if (!parsePreset(Parts[2] + "," + Parts[3] + "," + Parts[4], out Light)) return false;

            isOn = Parts[0] == "2";
            return true;
        }

        internal static string stateString(bool isOn, int presetID, Preset Light)
        {
            // True, slot 1 and {2, #E19E23, 255} give "2,1,2,#E19E23,255", which parseState reads
            // back.
            return (isOn ? "2" : "1") + "," + presetID + "," + presetString(Light);
        }

        // The preset count, the one in use, then for each preset its id, effect,
        // colour without the '#' and strength.
        internal static string presetsPacket(int currentPreset, Preset[] Presets)
        {
            StringBuilder Packet = new StringBuilder();
            Packet.Append(Encoding.encodeVL64(Presets.Length));
            Packet.Append(Encoding.encodeVL64(currentPreset));

            for (int i = 0; i < Presets.Length; i++)
            {
                Packet.Append(Encoding.encodeVL64(i + 1));
                Packet.Append(Encoding.encodeVL64(Presets[i].Effect));
                // The '#' is cut off and character 2 ends the colour text; each Colour must be
                // set, which loadPresets ensures for every slot.
                Packet.Append(Presets[i].Colour.Substring(1) + Convert.ToChar(2));
                Packet.Append(Encoding.encodeVL64(Presets[i].Strength));
            }
            return Packet.ToString();
        }

        // ------------------------------------------------------------------
        //  Persistence
        // ------------------------------------------------------------------

        // Reads a lamp's three presets, creating the row for a lamp that has never been used.
        internal static Preset[] loadPresets(int itemID, int roomID, out int currentPreset)
        {
            Preset[] Presets = new Preset[presetCount];
            currentPreset = 1;

            Preset FallBack;
            // The default always parses, so FallBack is a full Preset.
            parsePreset(defaultPreset, out FallBack);

            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("id", itemID);
                DataRow Row = dbClient.getRow("SELECT preset_cur,preset_1,preset_2,preset_3 FROM furniture_moodlight WHERE id = @id LIMIT 1");

                // The lamp has no row yet: one is created holding the given room, slot 1 and three
                // default presets, and those are returned.
                if (Row == null || !Row.Table.Columns.Contains("preset_cur"))
                {
                    dbClient.ClearParams();
                    dbClient.AddParamWithValue("id", itemID);
                    dbClient.AddParamWithValue("roomid", roomID);
                    dbClient.AddParamWithValue("preset", defaultPreset);
                    dbClient.runQuery("INSERT INTO furniture_moodlight (id,roomid,preset_cur,preset_1,preset_2,preset_3) VALUES (@id,@roomid,'1',@preset,@preset,@preset)");

                    for (int i = 0; i < presetCount; i++) Presets[i] = FallBack;
                    return Presets;
                }

                int Stored;
                // A stored slot number outside 1..3 or not a number leaves slot 1 in use.
                if (int.TryParse(Convert.ToString(Row["preset_cur"]), out Stored) && Stored >= 1 && Stored <= presetCount)
                    currentPreset = Stored;

                for (int i = 0; i < presetCount; i++)
                {
                    // Row[i + 1] relies on the SELECT listing preset_1..preset_3 right after
                    // preset_cur; an unreadable slot becomes the default.
                    if (!parsePreset(Convert.ToString(Row[i + 1]), out Presets[i])) Presets[i] = FallBack;
                }
            }
            return Presets;
        }

        // Writes one slot and makes it the one in use.
        internal static void savePreset(int itemID, int presetID, Preset Value)
        {
            // The slot number is put into the column name below, so only 1..3 get through; any
            // other value writes nothing.
            if (presetID < 1 || presetID > presetCount) return;

            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("id", itemID);
                dbClient.AddParamWithValue("current", presetID);
                dbClient.AddParamWithValue("preset", presetString(Value));
                dbClient.runQuery("UPDATE furniture_moodlight SET preset_cur = @current, preset_" + presetID + " = @preset WHERE id = @id LIMIT 1");
            }
        }

        // Removes the lamp's presets.
        internal static void deletePresets(int itemID)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("id", itemID);
                dbClient.runQuery("DELETE FROM furniture_moodlight WHERE id = @id LIMIT 1");
            }
        }

        /// <summary>
        /// Loading first creates the row with this room if it is missing, so the UPDATE always has
        /// a row to change.
        /// </summary>
        internal static void setRoom(int itemID, int roomID)
        {
            int Unused;
            loadPresets(itemID, roomID, out Unused);

            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("id", itemID);
                dbClient.AddParamWithValue("roomid", roomID);
                dbClient.runQuery("UPDATE furniture_moodlight SET roomid = @roomid WHERE id = @id LIMIT 1");
            }
        }
    }
}
