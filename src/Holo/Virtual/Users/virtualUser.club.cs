using Holo.Managers;
using Holo.Source.GameConnectionSystem;
using Ion.Storage;

namespace Holo.Virtual.Users
{
    /// <summary>
    /// Club membership: its status, buying it and the monthly gifts.
    /// </summary>
    public partial class virtualUser
    {
        /// <summary>
        /// AG sends the status; AH buys the membership of a choice, paid in credits.
        /// </summary>
        private void clubPacket(string Header, clientPacketReader Reader)
        {
            if (Header == "AG")
            {
                sendData(clubManager.statusPacket(clubManager.load(userID), 0));
                return;
            }

            int Credits, Days;
            if (!clubManager.getChoice(Reader.readVL64(), out Credits, out Days))
                return;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                dbClient.AddParamWithValue("price", Credits);
                if (dbClient.runQueryCount("UPDATE users SET credits = credits - @price WHERE id = @userid AND credits >= @price LIMIT 1") != 1)
                {
                    sendData("BKJe hebt niet genoeg credits.");
                    return;
                }
            }

            clubManager.Subscription Club = clubManager.load(userID);
            clubManager.addDays(Club, Days);
            _clubMember = true;
            claimGifts(Club.giftsDue);
            sendCredits();
            sendData(clubManager.statusPacket(Club, 1));
        }

        private void clubLogin()
        {
            clubManager.Subscription Club = clubManager.load(userID);
            _clubMember = Club.isActive(clubManager.Now());
            claimGifts(Club.giftsDue);
        }

        /// <summary>
        /// Claims the gifts that are due, each as a new item in the hand. A gift whose sprite is no
        /// gift in the catalogue is skipped but stays due, so at most Due claims are tried.
        /// </summary>
        private void claimGifts(int Due)
        {
            bool Arrived = false;
            for (; Due > 0; Due--)
            {
                string Sprite = clubManager.takeGift(userID);
                if (Sprite == null)
                    break;
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                {
                    dbClient.AddParamWithValue("sprite", Sprite);
                    int templateID = dbClient.getInt("SELECT tid FROM catalogue_items WHERE name_cct = @sprite AND catalogue_id_page = -1 LIMIT 1");
                    if (templateID == 0)
                    {
                        clubManager.returnGift(userID, true);
                        continue;
                    }
                    dbClient.AddParamWithValue("tid", templateID);
                    dbClient.AddParamWithValue("userid", userID);
                    if (dbClient.insertAndGetID("INSERT INTO furniture (tid,ownerid,var) VALUES (@tid,@userid,'')") <= 0)
                    {
                        clubManager.returnGift(userID, false);
                        continue;
                    }
                    Arrived = true;
                }
            }
            if (Arrived)
                refreshHand("new");
        }
    }
}
