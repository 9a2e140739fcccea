using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Holo.Socketservers.Mus;

namespace Holo.Socketservers
{
    /// <summary>
    /// The MUS port the cameras connect to, in raw MUS or in WebSocket frames. Each address
    /// holds a limited number of camera connections at a time.
    /// </summary>
    public static class musSocketServer
    {
        internal const int maxConnectionsPerIP = 3;

        private static Socket socketHandler;
        private static readonly Dictionary<string, int> Slots = new Dictionary<string, int>();

        internal static int Port;

        internal static void Init(string bindIP, int bindPort)
        {
            socketHandler = gameSocketServer.listen(bindIP, bindPort, out Port);
            Out.WriteLine("MUS server listening on " + bindIP + ":" + Port + ".", Out.logFlags.ImportantAction);
            socketHandler.BeginAccept(connectionRequest, null);
        }

        /// <summary>
        /// Takes a slot of the address; false when it holds all its slots.
        /// </summary>
        internal static bool tryEnter(string IP)
        {
            lock (Slots)
            {
                int Used;
                Slots.TryGetValue(IP, out Used);
                if (Used >= maxConnectionsPerIP)
                    return false;
                Slots[IP] = Used + 1;
                return true;
            }
        }

        internal static void leave(string IP)
        {
            lock (Slots)
            {
                int Used;
                if (!Slots.TryGetValue(IP, out Used))
                    return;
                if (Used <= 1)
                    Slots.Remove(IP);
                else
                    Slots[IP] = Used - 1;
            }
        }

        private static void connectionRequest(IAsyncResult iAr)
        {
            try
            {
                Socket Connection = socketHandler.EndAccept(iAr);
                string IP = ((IPEndPoint)Connection.RemoteEndPoint).Address.ToString();
                if (tryEnter(IP))
                    new firstBytes(Connection, IP).Start();
                else
                    Connection.Close();
            }
            catch (Exception e)
            {
                Out.WriteError("MUS server: a connection could not be accepted: " + e.Message);
            }
            socketHandler.BeginAccept(connectionRequest, null);
        }

        /// <summary>
        /// Waits for the first byte: a WebSocket handshake starts with the G of "GET ", anything
        /// else is taken as raw MUS and handed over with the bytes read.
        /// </summary>
        private class firstBytes
        {
            private readonly Socket Connection;
            private readonly string IP;
            private readonly byte[] Data = new byte[8192];

            internal firstBytes(Socket Connection, string IP)
            {
                this.Connection = Connection;
                this.IP = IP;
            }

            internal void Start()
            {
                try
                {
                    // Peeked, so the handshake stays in the socket for the WebSocket reader.
                    Connection.BeginReceive(Data, 0, 1, SocketFlags.Peek, peeked, null);
                }
                catch
                {
                    close();
                }
            }

            private void peeked(IAsyncResult iAr)
            {
                try
                {
                    if (Connection.EndReceive(iAr) <= 0)
                    {
                        close();
                        return;
                    }
                    if (Data[0] == (byte)'G')
                    {
                        musCameraConnection.StartWebSocket(Connection, IP, false);
                        return;
                    }
                    int Count = Connection.Receive(Data);
                    if (Count <= 0)
                    {
                        close();
                        return;
                    }
                    musCameraConnection.Start(Connection, IP, Data, Count);
                }
                catch
                {
                    close();
                }
            }

            // Before the camera connection has the socket, the slot is given back here.
            private void close()
            {
                try { Connection.Close(); } catch { }
                leave(IP);
            }
        }
    }
}
