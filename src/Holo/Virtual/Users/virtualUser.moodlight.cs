/*
 * Handles the mood lamp packets for the room's owner. roomMoodlight finds the lamp with a query
 * that joins furniture to catalogue items by sprite. moodlightPacket then sends the stored
 * presets, saves one and lights the lamp with it, or toggles the lamp. Any change is made by
 * rewriting the lamp's item variable through the room. The on/off state, the current preset and
 * the light are carried in that variable, built by moodlightManager.stateString.
 */
using Holo.Managers;
using Holo.Source.GameConnectionSystem;
using Holo.Virtual.Rooms.Items;
using Ion.Storage;

namespace Holo.Virtual.Users
{
    /// <summary>
    /// The mood lamp of the room the user is in.
    /// </summary>
    public partial class virtualUser
    {
        /// <summary>
        /// AI sends the presets, AJ saves one and lights the lamp with it, AK switches the lamp.
        /// Only the room's owner may use the lamp.
        /// </summary>
        private void moodlightPacket(string Header, clientPacketReader Reader)
        {
            wallItem Lamp = roomMoodlight();
            // Non-owners and rooms without a lamp get no reply at all.
            if (Lamp == null)
                return;

            int currentPreset;
            if (Header == "AI")
            {
                moodlightManager.Preset[] Presets = moodlightManager.loadPresets(Lamp.ID, Room.roomID, out currentPreset);
                sendData("EY" + moodlightManager.presetsPacket(currentPreset, Presets));
            }
            else if (Header == "AJ")
            {
                int presetID = Reader.readVL64();
                int Effect = Reader.readVL64();
                string Colour = Reader.readString();
                int Strength = Reader.readVL64();
                moodlightManager.Preset Preset;
                // Preset IDs run from 1 to presetCount. The three fields are joined with commas so
                // that one parser checks them together, and an invalid preset is dropped without
                // saving.
                if (presetID < 1 || presetID > moodlightManager.presetCount || !moodlightManager.parsePreset(Effect + "," + Colour + "," + Strength, out Preset))
                    return;
                moodlightManager.savePreset(Lamp.ID, presetID, Preset);
                // Saving a preset always switches the lamp on with it.
                Room.setItemVar(Lamp.ID, moodlightManager.stateString(true, presetID, Preset));
            }
            else
            {
                bool isOn;
                moodlightManager.Preset Light;
                // Toggling keeps the stored preset and light and flips only isOn.
                if (moodlightManager.parseState(Lamp.Var, out isOn, out currentPreset, out Light))
                    Room.setItemVar(Lamp.ID, moodlightManager.stateString(!isOn, currentPreset, Light));
                else
                {
                    // When the variable does not parse, the lamp is lit with the current stored
                    // preset; currentPreset is taken as 1-based when indexing the array.
                    moodlightManager.Preset[] Presets = moodlightManager.loadPresets(Lamp.ID, Room.roomID, out currentPreset);
                    Room.setItemVar(Lamp.ID, moodlightManager.stateString(true, currentPreset, Presets[currentPreset - 1]));
                }
            }
        }

        /// <summary>
        /// The mood lamp hung in the user's own room, or null.
        /// </summary>
        private wallItem roomMoodlight()
        {
            // Ownership is checked before the query, so a non-owner causes no database work.
            if (!ownsRoom)
                return null;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("roomid", Room.roomID);
                dbClient.AddParamWithValue("sprite", moodlightManager.Sprite);
                // LIMIT 1 takes a single lamp when the query matches several.
                return Room.getWallItem(dbClient.getInt("SELECT furniture.id FROM furniture JOIN catalogue_items ON catalogue_items.tid = furniture.tid WHERE furniture.roomid = @roomid AND catalogue_items.name_cct = @sprite LIMIT 1"));
            }
        }
    }
}
