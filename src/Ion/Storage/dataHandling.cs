/*
 * Copies the values of a DataTable column into arrays of strings or ints.
 */
using System;
using System.Data;

namespace Ion.Storage
{
    public static class dataHandling
    {
        public static string[] dColToArray(DataColumn dCol)
        {
            // Each row's value at index 0 of the column's table is taken, whatever dCol's own
            // position is.
            string[] Array = new string[dCol.Table.Rows.Count];
            for (int i = 0; i < Array.Length; i++) Array[i] = Convert.ToString(dCol.Table.Rows[i][0]);
            return Array;
        }

        /// <summary>
        /// The second argument only selects this int overload; its value is never read.
        /// </summary>
        public static int[] dColToArray(DataColumn dCol, System.Object Tick)
        {
            int[] Array = new int[dCol.Table.Rows.Count];
            for (int i = 0; i < Array.Length; i++) Array[i] = Convert.ToInt32(dCol.Table.Rows[i][0]);
            return Array;
        }
    }
}
