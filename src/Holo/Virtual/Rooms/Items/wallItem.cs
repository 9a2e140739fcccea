/*
 * Holds one wall item and serializes it as tab-separated text, taking its sprite and, when no
 * variable text is given, that text from the catalogue template.
 */
namespace Holo.Virtual.Rooms.Items
{
    using Holo.Managers;
    using System;

    public class wallItem
    {
        internal int ID;
        internal int templateID;
        internal string wallPosition;
        internal string Var;

        public wallItem(int ID,int tID,string wallPosition, string Var)
        {
            this.ID = ID;
            this.templateID = tID;
            this.wallPosition = wallPosition;
            // An empty Var falls back to the template's colour only here at construction; later
            // changes to Var are sent as they are.
            if (Var == "")
                this.Var = catalogueManager.getTemplate(tID).Colour;
            else
                this.Var = Var;
        }

        internal string Sprite
        {
            get
            {
                return catalogueManager.getTemplate(this.templateID).Sprite;
            }
        }

        public override string ToString()
        {
            // The third field is always a single space.
            return string.Concat(new object[] { this.ID, Convert.ToChar(9), this.Sprite, Convert.ToChar(9), " ", Convert.ToChar(9), this.wallPosition, Convert.ToChar(9), this.Var });
        }
    }
}
