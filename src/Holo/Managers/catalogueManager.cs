using System;
using System.Collections.Generic;
using System.Data;
using Ion.Storage;

namespace Holo.Managers
{
    /// <summary>
    /// The item templates of catalogue_items, read once at start. Rows in no catalogue page (-1)
    /// are cached as well, because items such as photos are made from them.
    /// </summary>
    public static class catalogueManager
    {
        private static Dictionary<int, itemTemplate> Templates = new Dictionary<int, itemTemplate>();

        public class itemTemplate
        {
            internal string Sprite = "";
            internal string Colour = "";
            internal int Length;
            internal int Width;
            /// <summary>1 for a floor item, 2 for a wall item.</summary>
            internal int typeID;
            /// <summary>0 blocks its squares, 1 can be walked over, 2 can be sat on.</summary>
            internal int Walkable;
        }

        public static void Init()
        {
            DataTable Table;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                Table = dbClient.getTable("SELECT tid,name_cct,colour,length,width,typeid,walkable FROM catalogue_items");

            Dictionary<int, itemTemplate> Loaded = new Dictionary<int, itemTemplate>();
            foreach (DataRow Row in Table.Rows)
            {
                itemTemplate Template = new itemTemplate();
                Template.Sprite = Convert.ToString(Row["name_cct"]);
                Template.Colour = Convert.ToString(Row["colour"]);
                Template.Length = Convert.ToInt32(Row["length"]);
                Template.Width = Convert.ToInt32(Row["width"]);
                Template.typeID = Convert.ToInt32(Row["typeid"]);
                Template.Walkable = Convert.ToInt32(Row["walkable"]);
                Loaded[Convert.ToInt32(Row["tid"])] = Template;
            }
            Templates = Loaded;
            Out.WriteLine("Catalogue: " + Loaded.Count + " item templates cached.", Out.logFlags.ImportantAction);
        }

        /// <summary>
        /// Never null: an unknown template ID gives an empty template.
        /// </summary>
        public static itemTemplate getTemplate(int tid)
        {
            itemTemplate Template;
            if (Templates.TryGetValue(tid, out Template))
                return Template;
            return new itemTemplate();
        }
    }
}
