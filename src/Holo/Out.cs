using System;

namespace Holo
{
    /// <summary>
    /// The server's log, written to the console with the time in front of each line.
    /// </summary>
    public static class Out
    {
        public enum logFlags
        {
            ImportantAction
        }

        private static readonly object writeLock = new object();

        public static void WriteLine(string Text, logFlags Flag)
        {
            write(Text);
        }

        public static void WriteError(string Text)
        {
            write("Error: " + Text);
        }

        private static void write(string Text)
        {
            // One lock keeps lines of different threads from running into each other.
            lock (writeLock)
                Console.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + Text);
        }
    }
}
