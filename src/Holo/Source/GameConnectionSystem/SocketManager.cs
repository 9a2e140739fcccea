/*
 * Holds one shared table from connection ID to socket: AddConnection registers a socket once, and
 * GetSocket looks it up by that ID.
 */
using Holo;
using System;
using System.Net.Sockets;
using System.Collections;

namespace Holo.Source.GameConnectionSystem
{
    public static class SocketManager 
    {
        static Hashtable SocketSys = new System.Collections.Hashtable(2);
        internal static void AddConnection(Socket _socket, int ConnectionID)
        {
            // A repeated ID is ignored, so the first socket registered under it stays.
            if (!SocketSys.Contains(ConnectionID))
            {
                SocketSys.Add(ConnectionID, _socket);
            }
        }
        internal static Socket GetSocket(int connectionID)
        {
            if (SocketSys.Contains(connectionID))
            {
                return (Socket)SocketSys[connectionID];
            }
            // Unknown IDs yield null rather than an exception.
            return null;
        }

    }
}
