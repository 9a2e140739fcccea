using Holo.Managers;
using Holo.Source.GameConnectionSystem;
using Ion.Storage;

namespace Holo.Virtual.Users
{
    /// <summary>
    /// What staff members may do.
    /// </summary>
    public partial class virtualUser
    {
        private void staffPacket(string Header, clientPacketReader Reader)
        {
            if (Header == "EA")
                staffAlert(Reader.readVL64(), Reader.readString(), Reader.readString());
        }

        /// <summary>
        /// Whether the user's rank is at least the staff rank of the config table.
        /// </summary>
        private bool isStaff
        {
            get
            {
                int staffRank;
                if (!int.TryParse(Config.getTableEntry("staff_rank"), out staffRank))
                    return false;
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                {
                    dbClient.AddParamWithValue("userid", userID);
                    return dbClient.getInt("SELECT rank FROM users WHERE id = @userid LIMIT 1") >= staffRank;
                }
            }
        }

        /// <summary>
        /// A staff member alerts an online user, who gets the message; the alert is logged.
        /// </summary>
        private void staffAlert(int targetID, string Message, string Note)
        {
            virtualUser Target = userManager.getUser(targetID);
            if (!isStaff)
                sendData("BKJe bent geen medewerker.");
            else if (Target == null)
                sendData("BKDeze gebruiker is niet online.");
            else
            {
                staffManager.addStaffMessage("alert", userID, targetID, Message, Note);
                Target.sendData("BK" + Message);
            }
        }
    }
}
