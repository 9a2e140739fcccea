using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using Ion.Storage;

namespace Holo.Managers
{
    /// <summary>
    /// The texts of system_strings and the word filter of system_wordfilter, read at start.
    /// </summary>
    public static class stringManager
    {
        private static Dictionary<string, string> Strings = new Dictionary<string, string>();
        private static string[] swearWords = new string[0];

        public static void Init()
        {
            DataTable stringTable, wordTable;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                stringTable = dbClient.getTable("SELECT skey,sval FROM system_strings");
                wordTable = dbClient.getTable("SELECT word FROM system_wordfilter");
            }

            Dictionary<string, string> Loaded = new Dictionary<string, string>();
            foreach (DataRow Row in stringTable.Rows)
                Loaded[Convert.ToString(Row["skey"])] = Convert.ToString(Row["sval"]);
            Strings = Loaded;
            swearWords = wordTable.Columns.Count > 0 ? dataHandling.dColToArray(wordTable.Columns[0]) : new string[0];
            Out.WriteLine("Strings: " + Loaded.Count + " texts and " + swearWords.Length + " filtered words loaded.", Out.logFlags.ImportantAction);
        }

        /// <summary>
        /// The text of a key, or the key itself when there is none.
        /// </summary>
        public static string getString(string strKey)
        {
            string Text;
            if (Strings.TryGetValue(strKey, out Text))
                return Text;
            return strKey;
        }

        /// <summary>
        /// Masks every filtered word, in any case, with as many stars as it has characters.
        /// </summary>
        public static string filterSwearwords(string Text)
        {
            if (string.IsNullOrEmpty(Text))
                return Text;
            foreach (string Word in swearWords)
            {
                if (Word.Length > 0)
                    Text = Regex.Replace(Text, Regex.Escape(Word), new string('*', Word.Length), RegexOptions.IgnoreCase);
            }
            return Text;
        }
    }
}
