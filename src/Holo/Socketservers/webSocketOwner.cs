namespace Holo.Socketservers
{
    /// <summary>
    /// The connection a webSocketReader works for: it decides on the handshake, takes the
    /// messages and sends and closes on the reader's behalf.
    /// </summary>
    internal interface webSocketOwner
    {
        bool acceptWebSocket(webSocketRequest Request);
        void webSocketOpened();
        void webSocketMessage(byte[] Message);
        bool webSocketPing();
        void webSocketSend(byte[] Data);
        void webSocketClose();
        bool webSocketClosed { get; }
    }
}
