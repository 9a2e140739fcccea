using System;
using Ion.Storage;

namespace Holo
{
    /// <summary>
    /// Settings kept in the config table (system_config).
    /// </summary>
    public static class Config
    {
        internal static int Game_Countdown_Seconds;
        internal static int Game_BattleBall_gameLength_Seconds;
        internal static int Game_scoreWindow_restartGame_Seconds;

        /// <summary>
        /// Reads the values the games use. A missing or unreadable entry reads as 0.
        /// </summary>
        internal static void Init()
        {
            Game_Countdown_Seconds = getInt("game_countdown_seconds");
            Game_BattleBall_gameLength_Seconds = getInt("game_battleball_gamelength_seconds");
            Game_scoreWindow_restartGame_Seconds = getInt("game_scorewindow_restartgame_seconds");
        }

        /// <summary>
        /// The value of a key in the config table, null when there is none.
        /// </summary>
        internal static string getTableEntry(string strKey)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("key", strKey);
                System.Data.DataRow Row = dbClient.getRow("SELECT sval FROM system_config WHERE skey = @key LIMIT 1");
                if (Row.Table.Columns.Count == 0)
                    return null;
                return Convert.ToString(Row["sval"]);
            }
        }

        private static int getInt(string strKey)
        {
            int Value;
            int.TryParse(getTableEntry(strKey), out Value);
            return Value;
        }
    }
}
