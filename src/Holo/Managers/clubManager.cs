/*
 * Tracks each user's club membership as an expiry time and total seconds bought, and counts the
 * monthly furniture gifts earned along the way. load reads a Subscription row, rebuilds it from
 * the older month counters when the newer columns are both zero, and then adds any overdue gifts;
 * addDays extends it, and save writes both the new columns and the old month columns derived from
 * them. Gifts are claimed in the database by takeGift and put back by returnGift, apart from any
 * loaded Subscription. statusPacket turns a Subscription into the membership status message.
 */
using System;
using System.Data;
using System.Globalization;
using Ion.Storage;

namespace Holo.Managers
{
    public static class clubManager
    {
        internal const string Product = "club_habbo";
        /// <summary>
        /// One club month is a fixed 31 days: 31 × 86400 = 2678400 seconds, used both for gift
        /// spacing and for month counts.
        /// </summary>
        internal const int monthSeconds = 2678400;
        internal const string firstGift = "club_sofa";

        /// <summary>
        /// Gift handed out for the n-th claim after the joining gift: the n-th claim picks entry (n
        /// - 1) modulo the 22 entries, so the list repeats from the start after the last one.
        /// </summary>
        internal static readonly string[] giftOrder = new string[]
        {
            "hc_tv", "hcamme", "hc_crtn", "mocchamaster", "hc_crpt", "edicehc", "hc_wall_lamp", "doorD",
            "hc_rllr", "hcsohva", "hc_bkshlf", "hc_lmp", "hc_trll", "hc_tbl", "hc_machine", "hc_chr",
            "hc_rntgn", "hc_dsk", "hc_djset", "hc_lmpst", "hc_frplc", "hc_btlr"
        };
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Working copy of one users_club row; Exists tells save whether to insert or update.
        /// </summary>
        internal class Subscription
        {
            internal int userID;
            internal bool Exists;
            internal int Expires;       // unix time
            internal int Total;         // seconds of membership bought so far
            internal int giftsDue;
            internal int giftNext;     // unix time of the next awarded gift, 0 = none
            internal int giftsReceived;

            internal bool isActive(int Now) { return Expires > Now; }
            /// <summary>
            /// Rounds any part day up: with 90000 seconds left, (90000 + 86399) / 86400 = 2 days.
            /// The sums are done in long so the addition cannot overflow int.
            /// </summary>
            internal int daysLeft(int Now) { return Expires > Now ? (int)(((long)Expires - (long)Now + 86399L) / 86400L) : 0; }

            /// <summary>
            /// Days left in the current 31-day block: 40 days left gives ((40 - 1) % 31) + 1 = 9,
            /// and exactly 31 or 62 days left gives 31, never 0 while active.
            /// </summary>
            internal int daysLeftThisMonth(int Now)
            {
                int left = daysLeft(Now);
                return left > 0 ? (((left - 1) % 31) + 1) : 0;
            }

            /// <summary>
            /// Whole 31-day blocks after the current one: 40 days left gives (40 - 9) / 31 = 1; 31
            /// days or fewer give 0.
            /// </summary>
            internal int prepaidMonths(int Now)
            {
                int left = daysLeft(Now);
                return (left - daysLeftThisMonth(Now)) / 31;
            }

            /// <summary>
            /// Months used so far: the seconds bought minus those still unspent, in whole months. A
            /// Total smaller than the remaining time gives 0 instead of a negative count.
            /// </summary>
            internal int elapsedMonths(int Now)
            {
                long remaining = Expires > Now ? (long)Expires - (long)Now : 0;
                long elapsed = (long)Total - remaining;
                return elapsed > 0 ? (int)(elapsed / monthSeconds) : 0;
            }
        }

        internal static int Now()
        {
            // Whole seconds since 1970-01-01 UTC, truncated to int; load, addDays, save and
            // statusPacket all compare Expires and giftNext against this value.
            return (int)(DateTime.UtcNow - Epoch).TotalSeconds;
        }

        private static int toUnix(DateTime Moment)
        {
            // Converts to UTC first, so a local time read from an old date string maps to the
            // right instant.
            return (int)(Moment.ToUniversalTime() - Epoch).TotalSeconds;
        }

        /// <summary>
        /// Reads the legacy start date. The exact patterns are tried first with the invariant
        /// culture, and the day-first ones are listed before the month-first ones; anything else
        /// falls back to a general en-GB parse.
        /// </summary>
        private static bool parseOldDate(string Value, out DateTime Result)
        {
            Result = DateTime.MinValue;
            if (String.IsNullOrEmpty(Value)) return false;
            string[] Patterns = new string[] { "d-M-yyyy", "dd-MM-yyyy", "d/M/yyyy", "dd/MM/yyyy", "M/d/yyyy", "MM/dd/yyyy", "yyyy-MM-dd", "d.M.yyyy" };
            if (DateTime.TryParseExact(Value.Trim(), Patterns, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out Result)) return true;
            return DateTime.TryParse(Value, new CultureInfo("en-GB"), DateTimeStyles.AssumeLocal, out Result);
        }

        /// <summary>
        /// Maps a purchase option to its price and length; any other choice returns false with both
        /// outputs at 0.
        /// </summary>
        internal static bool getChoice(int Choice, out int Credits, out int Days)
        {
            Credits = 0; Days = 0;
            switch (Choice)
            {
                case 1: Credits = 25;  Days = 31;  return true;
                case 2: Credits = 60;  Days = 93;  return true;
                case 3: Credits = 105; Days = 186; return true;
            }
            return false;
        }

        internal static Subscription load(int userID)
        {
            Subscription S = new Subscription();
            S.userID = userID;

            DataTable Table;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                Table = dbClient.getTable("SELECT months_expired,months_left,date_monthstarted,club_expires,club_total,gifts_due,gift_next,gifts_received FROM users_club WHERE userid = @userid LIMIT 1");
            }
            // No row yet: the Subscription comes back with Exists false and every count at 0, so a
            // later save inserts.
            if (Table.Rows.Count == 0) return S;

            DataRow Row = Table.Rows[0];
            S.Exists = true;
            S.Expires = toInt(Row["club_expires"]);
            S.Total = toInt(Row["club_total"]);
            S.giftsDue = toInt(Row["gifts_due"]);
            S.giftNext = toInt(Row["gift_next"]);
            S.giftsReceived = toInt(Row["gifts_received"]);

            int Now = clubManager.Now();
            bool Changed = false;

            // Both columns at 0 marks an unconverted row. A row where someone actually bought time
            // always has a nonzero Total after addDays.
            if (S.Expires == 0 && S.Total == 0)
            {
                // A row from before the expiry columns existed: rebuilt from the old month counters.
                int prepaid = toInt(Row["months_left"]);
                int spent = toInt(Row["months_expired"]);
                DateTime started;
                // An unreadable start date counts as starting now.
                if (!parseOldDate(Convert.ToString(Row["date_monthstarted"]), out started)) started = DateTime.Now;

                // Expiry is the start plus the prepaid months, and Total counts prepaid and spent
                // months together; negative counters are clamped to 0.
                S.Expires = toUnix(started) + Math.Max(0, prepaid) * monthSeconds;
                S.Total = Math.Max(0, prepaid + spent) * monthSeconds;
                if (S.isActive(Now))
                {
                    // This replaces whatever gifts_due the row held; an expired member gets no
                    // gift and no giftNext here.
                    S.giftsDue = 1;   // joining gift, if not taken yet
                    S.giftNext = Now + monthSeconds;
                }
                Changed = true;
            }

            // One more gift is due for every month that has passed since the last one.
            while (S.giftNext > 0 && S.giftNext <= Now && S.giftNext <= S.Expires)
            {
                S.giftsDue++;
                S.giftNext += monthSeconds;
                Changed = true;
            }

            // Writes back only when migration or catch-up changed something, so a plain load costs
            // no update.
            if (Changed) save(S);
            return S;
        }

        // Adds days of membership on top of whatever is still left, so a member never loses
        // the days already paid for.
        internal static void addDays(Subscription S, int Days)
        {
            int Now = clubManager.Now();

            // The joining gift is awarded once, not once for every subscription bought.
            bool firstSubscription = !S.Exists || S.Total == 0;

            if (S.isActive(Now))
            {
                // Anchored to expiry, not to purchase time: the days already bought are kept.
                S.Expires += Days * 86400;
            }
            else
            {
                // A lapsed or new member starts counting from now; unused time before expiry is
                // gone already.
                S.Expires = Now + Days * 86400;

                // The first monthly gift comes a month into the membership.
                S.giftNext = Now + monthSeconds;
            }
            // Total grows by every purchase, so elapsedMonths still counts months used before a
            // lapse.
            S.Total += Days * 86400;
            if (firstSubscription) S.giftsDue++;   // the gift a new member gets on joining
            save(S);
        }

        internal static void save(Subscription S)
        {
            int Now = clubManager.Now();
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid",   S.userID);
                dbClient.AddParamWithValue("expires",  S.Expires);
                dbClient.AddParamWithValue("total",    S.Total);
                dbClient.AddParamWithValue("due",      S.giftsDue);
                dbClient.AddParamWithValue("next",     S.giftNext);
                dbClient.AddParamWithValue("received", S.giftsReceived);

                // The old month columns are kept in step with the new ones.
                dbClient.AddParamWithValue("left",    S.isActive(Now) ? (S.prepaidMonths(Now) + 1) : 0);
                dbClient.AddParamWithValue("expired", S.elapsedMonths(Now));
                // The start date is written only by the INSERT and uses a pattern parseOldDate
                // accepts.
                dbClient.AddParamWithValue("started", DateTime.Today.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture));

                if (S.Exists)
                    dbClient.runQuery("UPDATE users_club SET club_expires = @expires,club_total = @total,gifts_due = @due,gift_next = @next,gifts_received = @received,months_left = @left,months_expired = @expired WHERE userid = @userid LIMIT 1");
                else
                {
                    dbClient.runQuery("INSERT INTO users_club (userid,months_expired,months_left,date_monthstarted,club_expires,club_total,gifts_due,gift_next,gifts_received) VALUES (@userid,@expired,@left,@started,@expires,@total,@due,@next,@received)");
                    // Later saves of this object then take the UPDATE branch.
                    S.Exists = true;
                }
            }
        }

        // Claims the next gift this member has earned. The count moves first, guarded by
        // the count it expects to move: two logins at once would otherwise hand the same
        // gift out twice.
        internal static string takeGift(int userID)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                // The count read here is the one the guarded UPDATE below expects to still find.
                int received = dbClient.getInt("SELECT gifts_received FROM users_club WHERE userid = @userid AND gifts_due > 0 LIMIT 1");

                dbClient.AddParamWithValue("received", received);
                // Zero changed rows means nothing was due or another claim moved the count first;
                // the caller then gets null and hands nothing out.
                if (dbClient.runQueryCount("UPDATE users_club SET gifts_due = gifts_due - 1,gifts_received = gifts_received + 1 WHERE userid = @userid AND gifts_due > 0 AND gifts_received = @received LIMIT 1") != 1)
                    return null;

                // The first claim ever is always the joining gift; claim n after it maps to
                // giftOrder[(n - 1) % 22], so claim 23 gets the first entry again.
                if (received == 0) return firstGift;

                return giftOrder[(received - 1) % giftOrder.Length];
            }
        }

        // Gives back a gift that could not be handed over, so nothing is lost.
        internal static void returnGift(int userID, bool skipThisGift)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);

                // Skipping keeps gifts_received advanced, so the next claim gets the following
                // gift in the order; otherwise both counts are restored, but only while
                // gifts_received is above 0.
                if (skipThisGift)
                    dbClient.runQuery("UPDATE users_club SET gifts_due = gifts_due + 1 WHERE userid = @userid LIMIT 1");
                else
                    dbClient.runQuery("UPDATE users_club SET gifts_due = gifts_due + 1,gifts_received = gifts_received - 1 WHERE userid = @userid AND gifts_received > 0 LIMIT 1");
            }
        }

        internal static string statusPacket(Subscription S, int responseFlag)
        {
            int Now = clubManager.Now();
            // The product name ends with character 2, then come days left in this block, months
            // used, prepaid months and the caller's flag.
            return "@G" + Product + Convert.ToChar(2)
                 + Encoding.encodeVL64(S.daysLeftThisMonth(Now)) + Encoding.encodeVL64(S.elapsedMonths(Now))
                 + Encoding.encodeVL64(S.prepaidMonths(Now))    + Encoding.encodeVL64(responseFlag);
        }

        private static int toInt(object Value)
        {
            // Missing, null or non-numeric values read as 0, since TryParse leaves 0 when it
            // fails.
            if (Value == null || Value == DBNull.Value) return 0;
            int Result;
            int.TryParse(Convert.ToString(Value), out Result);
            return Result;
        }
    }
}
