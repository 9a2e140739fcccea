/*
 * Holds one floor item's ID, tile position, rotation, height and variable text, and turns it into
 * the text record sent for it. The sprite, size and colour in that record come from the item's
 * catalogue template.
 */
namespace Holo.Virtual.Rooms.Items
{
    using Holo.Managers;
    using System;

    public class floorItem
    {
        internal int ID;
        internal int templateID;
        internal int X;
        internal int Y;
        internal byte Z;
        internal double H;
        /// <summary>
        /// Var is written unchanged into the serialized record after the colour field.
        /// </summary>
        internal string Var;

        public floorItem(int ID,int tID,int X,int Y, int Z, double H, string Var)
        {
            this.ID = ID;
            this.templateID = tID;
            this.X = X;
            this.Y = Y;
            // Convert.ToByte throws OverflowException when Z is outside 0 to 255, so the rotation
            // must fit in a byte.
            this.Z = Convert.ToByte(Z);
            this.H = H;
            this.Var = Var;
        }

        internal string Sprite
        {
            get
            {
                // Looked up in the catalogue on every read rather than stored.
                return catalogueManager.getTemplate(this.templateID).Sprite;
            }
        }

        public override string ToString()
        {
            catalogueManager.itemTemplate template = catalogueManager.getTemplate(this.templateID);
            if (template.Sprite == "song_disk")
            {
                // Fields are separated by character 2 and integers are VL64-encoded. The height's
                // comma becomes a dot, so the decimal separator is a dot whatever the culture.
                // Song disks leave out the "H" that the general form below writes before Var.
                return string.Concat(new object[] { this.ID, Convert.ToChar(2), template.Sprite, Convert.ToChar(2), Encoding.encodeVL64(this.X), Encoding.encodeVL64(this.Y), Encoding.encodeVL64(template.Length), Encoding.encodeVL64(template.Width), Encoding.encodeVL64(this.Z), this.H.ToString().Replace(",", "."), Convert.ToChar(2), template.Colour, Convert.ToChar(2), Convert.ToChar(2), this.Var, Convert.ToChar(2) });
            }
            return string.Concat(new object[] { this.ID, Convert.ToChar(2), template.Sprite, Convert.ToChar(2), Encoding.encodeVL64(this.X), Encoding.encodeVL64(this.Y), Encoding.encodeVL64(template.Length), Encoding.encodeVL64(template.Width), Encoding.encodeVL64(this.Z), this.H.ToString().Replace(",", "."), Convert.ToChar(2), template.Colour, Convert.ToChar(2), Convert.ToChar(2), "H", this.Var, Convert.ToChar(2) });
        }
    }
}
