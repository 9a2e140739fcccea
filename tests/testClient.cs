/*
 * Each instance opens a TCP connection to the game socket server on the local host and starts a
 * background reader. The reader cuts the incoming stream at each char 1 into packets and appends
 * them to a shared list. waitFor and receives scan that list under its lock, starting from a
 * cursor, Seen, that only moves forward. A packet is therefore taken at most once, and every
 * packet passed over while waiting is never looked at again.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Holo.Socketservers;
using Xunit;

namespace Holo.Tests
{
    /// <summary>
    /// A game client over a real connection: frames packets as the client does and collects
    /// the server's packets.
    /// </summary>
    public class testClient : IDisposable
    {
        private readonly TcpClient Connection;
        private readonly List<string> Received = new List<string>();
        /// <summary>
        /// Index of the first packet no wait has examined yet. It moves past matches and
        /// non-matches alike.
        /// </summary>
        private int Seen;

        public testClient()
        {
            Connection = new TcpClient("127.0.0.1", gameSocketServer.Port);
            new Thread(read) { IsBackground = true }.Start();
        }

        /// <summary>Logs in and waits for @C.</summary>
        public static testClient login(string Name, string Password)
        {
            testClient Client = new testClient();
            Client.send("@A", Name, Password);
            Client.waitFor("@C");
            return Client;
        }

        /// <summary>ints go as VL64, strings with their length in two base-64 digits.</summary>
        public void send(string Header, params object[] Fields)
        {
            StringBuilder Packet = new StringBuilder(Header);
            foreach (object Field in Fields)
            {
                if (Field is int)
                    Packet.Append(Encoding.encodeVL64((int)Field));
                else
                    Packet.Append(digits(((string)Field).Length, 2) + Field);
            }
            // Prefixes the whole packet with its length in three base-64 digits.
            // System.Text.Encoding is written out in full because Encoding here names the class
            // that encodes VL64.
            byte[] Data = System.Text.Encoding.Default.GetBytes(digits(Packet.Length, 3) + Packet);
            Connection.GetStream().Write(Data, 0, Data.Length);
        }

        /// <summary>
        /// Builds big-endian digits of six bits each, offset by 0x40. For example, Value 5 with
        /// Count 2 gives '@' then 'E'. Bits above 6 × Count are dropped.
        /// </summary>
        private static string digits(int Value, int Count)
        {
            string Result = "";
            for (int i = Count - 1; i >= 0; i--)
                Result += (char)(0x40 + ((Value >> (6 * i)) & 0x3f));
            return Result;
        }

        /// <summary>
        /// The content of the next packet with this header that arrived since the last one
        /// taken; packets with other headers are passed over.
        /// </summary>
        public string waitFor(string Header, int Milliseconds = 5000)
        {
            string Packet = waitFor(delegate (string Candidate) { return Candidate.StartsWith(Header); }, Milliseconds);
            Assert.True(Packet != null, "no " + Header + " arrived");
            return Packet.Substring(Header.Length);
        }

        public string waitFor(Predicate<string> Match, int Milliseconds = 5000)
        {
            DateTime Until = DateTime.Now.AddMilliseconds(Milliseconds);
            lock (Received)
            {
                while (true)
                {
                    for (; Seen < Received.Count; Seen++)
                    {
                        if (Match(Received[Seen]))
                            return Received[Seen++];
                    }
                    int Left = (int)(Until - DateTime.Now).TotalMilliseconds;
                    if (Left <= 0)
                        return null;
                    // Releases the lock while waiting. The reader's PulseAll wakes it to scan new
                    // packets, and once the time is used up the loop returns null.
                    Monitor.Wait(Received, Left);
                }
            }
        }

        /// <summary>Whether a packet with this header arrives within the time.</summary>
        public bool receives(string Header, int Milliseconds = 1000)
        {
            return waitFor(delegate (string Candidate) { return Candidate.StartsWith(Header); }, Milliseconds) != null;
        }

        public bool Closed { get; private set; }

        private void read()
        {
            byte[] Buffer = new byte[65536];
            StringBuilder Pending = new StringBuilder();
            try
            {
                int Count;
                // Read returns 0 when the server closes the connection, which ends the loop. An
                // exception while reading, such as after Dispose, falls into the empty catch.
                while ((Count = Connection.GetStream().Read(Buffer, 0, Buffer.Length)) > 0)
                {
                    Pending.Append(System.Text.Encoding.Default.GetString(Buffer, 0, Count));
                    string Text = Pending.ToString();
                    int End;
                    // Splits off each complete packet ended by char 1. The remainder stays in
                    // Pending until more bytes arrive.
                    while ((End = Text.IndexOf((char)1)) >= 0)
                    {
                        lock (Received)
                        {
                            Received.Add(Text.Substring(0, End));
                            Monitor.PulseAll(Received);
                        }
                        Text = Text.Substring(End + 1);
                    }
                    Pending.Clear().Append(Text);
                }
            }
            catch
            {
            }
            // Marks the client closed and wakes any thread waiting on the list.
            lock (Received)
            {
                Closed = true;
                Monitor.PulseAll(Received);
            }
        }

        public void Dispose()
        {
            Connection.Close();
        }
    }
}
