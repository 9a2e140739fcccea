using System.Collections.Generic;
using System.Text;

namespace Holo.Virtual.Rooms
{
    /// <summary>
    /// The statuses of a user's unit in a room, such as mv, swim or carryd.
    /// </summary>
    public class statusManager
    {
        private readonly Dictionary<string, string> Statuses = new Dictionary<string, string>();

        internal bool containsStatus(string Key)
        {
            lock (Statuses)
                return Statuses.ContainsKey(Key);
        }

        internal void addStatus(string Key, string Value)
        {
            lock (Statuses)
                Statuses[Key] = Value;
        }

        internal void removeStatus(string Key)
        {
            lock (Statuses)
                Statuses.Remove(Key);
        }

        /// <summary>
        /// Drops whatever the unit carries.
        /// </summary>
        internal void dropCarrydItem()
        {
            removeStatus("carryd");
        }

        /// <summary>
        /// Every status as "key value/", or "key/" when it has no value.
        /// </summary>
        public override string ToString()
        {
            StringBuilder Builder = new StringBuilder();
            lock (Statuses)
            {
                foreach (KeyValuePair<string, string> Status in Statuses)
                {
                    Builder.Append(Status.Key);
                    if (Status.Value != "")
                        Builder.Append(" " + Status.Value);
                    Builder.Append("/");
                }
            }
            return Builder.ToString();
        }
    }
}
