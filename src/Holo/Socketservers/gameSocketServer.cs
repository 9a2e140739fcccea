using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Holo.Source.GameConnectionSystem;

namespace Holo.Socketservers
{
    /// <summary>
    /// Accepts the game clients. Every socket is registered with SocketManager under a new
    /// connection ID, under which its gameConnection finds it again.
    /// </summary>
    public static class gameSocketServer
    {
        private static Socket socketHandler;
        private static int connectionCounter;

        /// <summary>The port listened on, known after Init even when port 0 was asked for.</summary>
        internal static int Port;

        internal static void Init(string bindIP, int bindPort)
        {
            socketHandler = listen(bindIP, bindPort, out Port);
            Out.WriteLine("Game server listening on " + bindIP + ":" + Port + ".", Out.logFlags.ImportantAction);
            socketHandler.BeginAccept(connectionRequest, null);
        }

        /// <summary>A listening IPv4 socket; the MUS and web servers use it as well.</summary>
        internal static Socket listen(string bindIP, int bindPort, out int boundPort)
        {
            Socket Listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Listener.Bind(new IPEndPoint(IPAddress.Parse(bindIP), bindPort));
            Listener.Listen(100);
            boundPort = ((IPEndPoint)Listener.LocalEndPoint).Port;
            return Listener;
        }

        private static void connectionRequest(IAsyncResult iAr)
        {
            try
            {
                Socket Connection = socketHandler.EndAccept(iAr);
                int connectionID = Interlocked.Increment(ref connectionCounter);
                SocketManager.AddConnection(Connection, connectionID);
                new gameConnection(connectionID).Start();
            }
            catch (Exception e)
            {
                Out.WriteError("Game server: a connection could not be accepted: " + e.Message);
            }
            socketHandler.BeginAccept(connectionRequest, null);
        }
    }
}
