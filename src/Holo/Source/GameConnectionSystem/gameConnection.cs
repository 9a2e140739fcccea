/*
 * Runs one game client's socket. An asynchronous receive loop joins each read to the bytes left
 * over from the last one, cuts out every complete length-framed packet and hands it to the
 * connection's virtualUser in arrival order, then receives again. Sends go out synchronously under
 * a lock. Close can be reached from the receive path or a failed receive setup, but its cleanup,
 * including User.Disconnected, runs only once.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Holo.Virtual.Users;

namespace Holo.Source.GameConnectionSystem
{
    /// <summary>
    /// The socket of one game client. Each client packet is framed by its length in three
    /// base-64 digits (0x40 plus six bits, high digit first); each server packet ends with char 1.
    /// </summary>
    public class gameConnection
    {
        private readonly Socket Connector;
        private readonly byte[] dataBuffer = new byte[4096];
        /// <summary>
        /// Bytes of a packet whose frame has not fully arrived yet; they are carried into the next
        /// read.
        /// </summary>
        private byte[] Buffered = new byte[0];
        private readonly object sendLock = new object();
        /// <summary>
        /// 0 while open and 1 once Close has run; it is set only through Interlocked.Exchange.
        /// </summary>
        private int closed;

        internal readonly int connectionID;
        internal readonly string IP;
        internal readonly virtualUser User;

        internal gameConnection(int connectionID)
        {
            this.connectionID = connectionID;
            Connector = SocketManager.GetSocket(connectionID);
            IP = ((IPEndPoint)Connector.RemoteEndPoint).Address.ToString();
            User = new virtualUser(this);
        }

        internal void Start()
        {
            beginReceive();
        }

        private void beginReceive()
        {
            try
            {
                Connector.BeginReceive(dataBuffer, 0, dataBuffer.Length, SocketFlags.None, dataArrival, null);
            }
            catch
            {
                Close();
            }
        }

        private void dataArrival(IAsyncResult iAr)
        {
            int Count;
            try
            {
                // An exception here is treated like a zero-byte read, and both close the
                // connection.
                Count = Connector.EndReceive(iAr);
            }
            catch
            {
                Count = 0;
            }
            if (Count <= 0)
            {
                Close();
                return;
            }

            byte[] Data = new byte[Buffered.Length + Count];
            Buffer.BlockCopy(Buffered, 0, Data, 0, Buffered.Length);
            Buffer.BlockCopy(dataBuffer, 0, Data, Buffered.Length, Count);

            int Offset = 0;
            // The loop stops when fewer than three bytes remain, so the length header is
            // incomplete, or once a packet handler has closed the connection.
            while (closed == 0 && Data.Length - Offset >= 3)
            {
                int Length = 0;
                for (int i = 0; i < 3; i++)
                {
                    int Digit = Data[Offset + i] - 0x40;
                    if (Digit < 0 || Digit > 0x3f)
                    {
                        Out.WriteError("Game client " + IP + " sent a packet without a valid length.");
                        Close();
                        return;
                    }
                    // Example: bytes 0x40 0x41 0x45 give 0*4096 + 1*64 + 5 = 69, so 69 body bytes
                    // follow. The largest possible length is 262143.
                    Length = Length * 0x40 + Digit;
                }
                // When the body is incomplete, the header stays in the data and the loop waits for
                // more bytes.
                if (Data.Length - Offset - 3 < Length)
                    break;

                string Packet = System.Text.Encoding.Default.GetString(Data, Offset + 3, Length);
                Offset += 3 + Length;
                User.processPacket(Packet);
            }

            // Whatever follows the last whole packet, header included, is kept for the next read.
            Buffered = new byte[Data.Length - Offset];
            Buffer.BlockCopy(Data, Offset, Buffered, 0, Buffered.Length);
            if (closed == 0)
                beginReceive();
        }

        /// <summary>
        /// Sends one server packet; the closing char 1 is added here.
        /// </summary>
        internal void sendData(string Data)
        {
            byte[] Bytes = System.Text.Encoding.Default.GetBytes(Data + Convert.ToChar(1));
            // The lock keeps two packets from interleaving on the socket and keeps a send from
            // racing Close's check of the closed flag.
            lock (sendLock)
            {
                if (closed == 1)
                    return;
                try
                {
                    // A failed send is ignored here and does not close the connection.
                    Connector.Send(Bytes);
                }
                catch
                {
                }
            }
        }

        internal void Close()
        {
            // Only the first caller gets 0 back, so shutdown and User.Disconnected happen once,
            // even when two paths close at the same time.
            if (System.Threading.Interlocked.Exchange(ref closed, 1) == 1)
                return;
            try { Connector.Shutdown(SocketShutdown.Both); } catch { }
            try { Connector.Close(); } catch { }
            User.Disconnected();
        }

        /// <summary>
        /// The client's address from the headers of a reverse proxy: CF-Connecting-IP when it
        /// parses as an address, else the last address of X-Forwarded-For that parses, else null.
        /// </summary>
        internal static string forwardedAddress(string forwardedFor, string cloudflareIP)
        {
            IPAddress Address;
            if (cloudflareIP != null && IPAddress.TryParse(cloudflareIP.Trim(), out Address))
                return Address.ToString();
            if (forwardedFor == null)
                return null;

            // The list is scanned from the right, so for "a, b" where both parse, b is returned.
            // Entries that do not parse are skipped.
            string[] Addresses = forwardedFor.Split(',');
            for (int i = Addresses.Length - 1; i >= 0; i--)
            {
                if (IPAddress.TryParse(Addresses[i].Trim(), out Address))
                    return Address.ToString();
            }
            return null;
        }
    }
}
