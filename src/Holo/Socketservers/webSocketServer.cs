/*
 * Accepts TCP connections on the web port and runs the WebSocket protocol over them with
 * webSocketReader, which is fed whatever byte count each socket read returns. The reader first
 * gathers the HTTP upgrade request byte by byte up to the blank line and answers it. From then on
 * it appends bytes to a growing frame buffer, unmasks complete client frames, reassembles
 * fragmented messages and hands each whole message to the owner. The owner receives every side
 * effect (sends, close requests, the accept decision and delivered messages), and its
 * webSocketClosed flag stops frame processing. The static frame method builds the unmasked frames
 * the server sends.
 */
using System;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.IO;
using System.Security.Cryptography;

namespace Holo.Socketservers
{
    using Encoding = System.Text.Encoding;
    /// <summary>
    /// Handshake data surfaced to acceptWebSocket.
    /// </summary>
    internal sealed class webSocketRequest
    {
        /// <summary>
        /// Every x-forwarded-for header value, comma-joined in arrival order; null if none was
        /// sent.
        /// </summary>
        internal string ForwardedFor;
        /// <summary>
        /// Value of the last cf-connecting-ip header; null if absent.
        /// </summary>
        internal string CloudflareIP;
    }

    /// <summary>
    /// RFC 6455 codec driven by arbitrary-sized reads instead of complete WebSocket receive calls.
    /// </summary>
    internal sealed class webSocketReader
    {
        /// <summary>
        /// Data opcodes; handleFrame delivers both the same way, as raw bytes, without telling the
        /// owner which one arrived.
        /// </summary>
        internal const int textMessage = 1;
        internal const int binaryMessage = 2;

        private const int continuationFrame = 0;
        private const int closeFrame = 8;
        private const int pingFrame = 9;
        private const int pongFrame = 10;
        /// <summary>
        /// Upper bound on the upgrade request, counted in received bytes including the final blank
        /// line.
        /// </summary>
        private const int maxHandshakeLength = 8192;
        /// <summary>
        /// Fixed GUID that RFC 6455 appends to the client key before hashing for
        /// Sec-WebSocket-Accept.
        /// </summary>
        private const string acceptGUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        // The frame buffer can spike on large MUS messages. Release the spike once the
        // socket is idle.
        private const int keptBufferLength = 64 * 1024;

        private readonly webSocketOwner Owner;
        private readonly int maxMessageLength;
        /// <summary>
        /// Non-null until the upgrade request is complete; receive uses null as the switch from
        /// handshake mode to frame mode.
        /// </summary>
        private StringBuilder Handshake = new StringBuilder();
        /// <summary>
        /// Set only after the 101 response has been passed to webSocketSend; volatile, so a read
        /// through isOpen on any thread sees the latest write.
        /// </summary>
        private volatile bool Opened;
        /// <summary>
        /// Unparsed socket bytes, of which the first framesLength are valid.
        /// </summary>
        private byte[] Frames = new byte[2048];
        private int framesLength;
        /// <summary>
        /// Fragments of the message in progress; null when no fragmented message is open.
        /// </summary>
        private MemoryStream Message;

        internal webSocketReader(webSocketOwner Owner, int maxMessageLength)
        {
            this.Owner = Owner;
            this.maxMessageLength = maxMessageLength;
        }

        internal bool isOpen
        {
            get { return Opened; }
        }

        /// <summary>
        /// Takes one socket read of Count bytes. Handshake bytes are consumed one at a time, and
        /// any bytes after the blank line in the same read fall through to frame parsing, so a
        /// first frame sent together with the request is kept. Each byte becomes one char with the
        /// same code, so header text is read as ISO-8859-1.
        /// </summary>
        internal void receive(byte[] Data, int Count)
        {
            int offset = 0;
            int dataAvailable;

            if (Handshake != null)
            {
                while (offset < Count)
                {
                    Handshake.Append((char) Data[offset]);
                    offset++;
                    int Length = Handshake.Length;
                    if (Length > maxHandshakeLength)
                    {
                        Owner.webSocketClose();
                        return;
                    }
                    // The first four bytes must be exactly GET followed by a space, so non-HTTP
                    // traffic is dropped after four bytes instead of filling the buffer.
                    if (Length == 4 && Handshake.ToString() != "GET ")
                    {
                        Owner.webSocketClose();
                        return;
                    }
                    // The request ends at the first CR LF CR LF.
                    if (Length >= 4 &&
                        Handshake[Length - 4] == '\r' && Handshake[Length - 3] == '\n' &&
                        Handshake[Length - 2] == '\r' && Handshake[Length - 1] == '\n')
                    {
                        string Request = Handshake.ToString();
                        // Cleared before answering, so even after a rejection no byte is treated
                        // as handshake text again.
                        Handshake = null;
                        if (!answerHandshake(Request))
                        {
                            Owner.webSocketClose();
                            return;
                        }
                        break;
                    }
                }
                // Request still incomplete: wait for the next read.
                if (Handshake != null)
                {
                    return;
                }
            }

            dataAvailable = Count - offset;
            // Either nothing followed the handshake or the owner has already closed.
            if (dataAvailable <= 0 || Owner.webSocketClosed) return;

            // Grows by at least doubling; for example a 2048-byte buffer holding 1500 bytes that
            // receives 1000 more grows to 4096.
            if (framesLength + dataAvailable > Frames.Length)
                Array.Resize(ref Frames, Math.Max(Frames.Length * 2, framesLength + dataAvailable));
            Buffer.BlockCopy(Data, offset, Frames, framesLength, dataAvailable);
            framesLength += dataAvailable;
            readFrames();
        }

        /// <summary>
        /// Returns false to make receive close the connection: a bad request line sends nothing, a
        /// malformed upgrade gets 400 and a refusal by the owner gets 403. Header names are
        /// compared in lower case, and lines without a colon or starting with one are skipped.
        /// </summary>
        private bool answerHandshake(string Request)
        {
            string[] lines = Request.Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length == 0 || !lines[0].StartsWith("GET "))
                return false;

            string Key = null;
            string Version = null;
            bool Upgrade = false;
            webSocketRequest State = new webSocketRequest();

            for (int lineIndex = 1; lineIndex < lines.Length; lineIndex++)
            {
                int Colon = lines[lineIndex].IndexOf(':');
                if (Colon <= 0) continue;
                string Name = lines[lineIndex].Substring(0, Colon).Trim().ToLowerInvariant();
                string Value = lines[lineIndex].Substring(Colon + 1).Trim();

                if (Name == "upgrade" && Value.ToLowerInvariant().Contains("websocket")) Upgrade = true;
                else if (Name == "sec-websocket-key") Key = Value;
                else if (Name == "sec-websocket-version") Version = Value;
                else if (Name == "x-forwarded-for")
                    State.ForwardedFor = State.ForwardedFor == null ? Value : State.ForwardedFor + "," + Value;
                else if (Name == "cf-connecting-ip") State.CloudflareIP = Value;
            }

            // Requires an Upgrade header containing websocket, version 13 and a non-empty key of
            // at most 64 chars; the 400 response advertises 13 as the supported version.
            if (!Upgrade || Version != "13" || string.IsNullOrEmpty(Key) || Key.Length > 64)
            {
                Owner.webSocketSend(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nConnection: close\r\nSec-WebSocket-Version: 13\r\n\r\n"));
                return false;
            }

            // The owner sees the forwarded-address headers and decides before any success response
            // is sent.
            if (!Owner.acceptWebSocket(State))
            {
                Owner.webSocketSend(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nConnection: close\r\n\r\n"));
                return false;
            }

            string Accept;
            // Accept is the Base64 of the SHA-1 of the key joined to acceptGUID, as RFC 6455
            // requires.
            using (SHA1 Sha1 = SHA1.Create())
                Accept = Convert.ToBase64String(Sha1.ComputeHash(Encoding.ASCII.GetBytes(Key + acceptGUID)));

            Owner.webSocketSend(Encoding.ASCII.GetBytes(
                "HTTP/1.1 101 Switching Protocols\r\n" +
                "Upgrade: websocket\r\n" +
                "Connection: Upgrade\r\n" +
                "Sec-WebSocket-Accept: " + Accept + "\r\n\r\n"));
            // The owner is notified only after the 101 response has been handed to webSocketSend.
            Opened = true;
            Owner.webSocketOpened();
            return true;
        }

        /// <summary>
        /// Parses as many complete frames as the buffer holds, starting at the front and stopping
        /// at a partial frame, then moves the unparsed tail to index 0 so the next receive appends
        /// after it.
        /// </summary>
        private void readFrames()
        {
            int offset = 0;
            while (!Owner.webSocketClosed)
            {
                int available = framesLength - offset;
                if (available < 2)
                    break;

                // Byte 0 holds the FIN bit, three reserved bits and the opcode; byte 1 holds the
                // mask bit and a 7-bit length. Any set reserved bit closes the connection.
                byte First = Frames[offset];
                byte Second = Frames[offset + 1];
                bool Final = (First & 0x80) != 0;
                int Opcode = First & 0x0F;

                // Clients are required to mask all frames. Reject the whole connection otherwise.
                if ((First & 0x70) != 0 || (Second & 0x80) == 0)
                {
                    Owner.webSocketClose();
                    return;
                }

                // A 7-bit length of 126 means a 16-bit length follows and 127 means a 64-bit one,
                // both big-endian; for example second byte 0xFE followed by 01 2C is a masked
                // 300-byte payload with a 4-byte header.
                ulong Length = (uint) Second & 0x7F;
                int HeaderLength = 2;
                if (Length == 126)
                {
                    if (available < 4) break;
                    Length = (ulong) (Frames[offset + 2] << 8 | Frames[offset + 3]);
                    HeaderLength = 4;
                }
                else if (Length == 127)
                {
                    if (available < 10) break;
                    Length = 0;
                    for (int index = 2; index < 10; index++)
                        Length = (Length << 8) | Frames[offset + index];
                    HeaderLength = 10;
                }

                // Checked before the cast, so the checked conversion below only sees values no
                // larger than the int limit.
                if (Length > (ulong) maxMessageLength)
                {
                    Owner.webSocketClose();
                    return;
                }

                int FrameLength = checked((int) Length);
                // Waits until the header, the four mask bytes and the whole payload are buffered.
                if (available < HeaderLength + 4 + FrameLength)
                    break;

                int maskOffset = offset + HeaderLength;
                // The four mask bytes follow the header, and payload byte i is XORed with mask
                // byte i mod 4.
                byte[] Payload = new byte[FrameLength];
                for (int index = 0; index < Payload.Length; index++)
                    Payload[index] = (byte) (Frames[maskOffset + 4 + index] ^ Frames[maskOffset + (index % 4)]);

                offset += HeaderLength + 4 + FrameLength;
                if (!handleFrame(Opcode, Final, Payload))
                {
                    Owner.webSocketClose();
                    return;
                }
            }

            // Shifts the unparsed partial frame to the front; with offset 0 nothing was consumed
            // and the buffer stays as is.
            if (offset > 0)
            {
                framesLength -= offset;
                Buffer.BlockCopy(Frames, offset, Frames, 0, framesLength);
            }
            // Reuse the buffer for the next packet, but do not let one burst keep memory for the
            // rest of the connection's lifetime.
            if (framesLength == 0 && Frames.Length > keptBufferLength) Frames = new byte[2048];
        }

        /// <summary>
        /// Returns false to make readFrames close the connection. Control frames must be final with
        /// at most 125 payload bytes. A close echoes back at most its two-byte status code, a ping
        /// gets a pong with the same payload only if webSocketPing agrees, a pong is ignored, and
        /// other control opcodes are rejected.
        /// </summary>
        private bool handleFrame(int Opcode, bool Final, byte[] Payload)
        {
            if (Opcode >= 0x8)
            {
                if (!Final || Payload.Length > 125) return false; // RFC 6455 control frames
                if (Opcode == closeFrame)
                {
                    byte[] Close = new byte[Math.Min(2, Payload.Length)];
                    Buffer.BlockCopy(Payload, 0, Close, 0, Close.Length);
                    Owner.webSocketSend(frame(closeFrame, Close));
                    return false;
                }
                if (Opcode == pingFrame)
                {
                    if (!Owner.webSocketPing()) return false;
                    Owner.webSocketSend(frame(pongFrame, Payload));
                    return true;
                }
                return Opcode == pongFrame;
            }

            // A single final text or binary frame is delivered directly. A non-final one opens
            // Message and falls through, so its payload is stored like a continuation. A new data
            // frame while a fragmented message is open, or a continuation with none open, is an
            // error.
            if (Opcode == textMessage || Opcode == binaryMessage)
            {
                if (Message != null) return false;
                if (Final)
                {
                    Owner.webSocketMessage(Payload);
                    return true;
                }
                Message = new MemoryStream();
            }
            else if (Opcode != continuationFrame || Message == null)
                return false;

            // Limits the assembled message, not each frame; with a 1000-byte limit, fragments of
            // 600 and 500 bytes fail on the second.
            if (Message.Length + Payload.Length > maxMessageLength) return false;
            Message.Write(Payload, 0, Payload.Length);
            if (Final)
            {
                // Message is cleared before delivery so the next data frame starts a fresh
                // message.
                byte[] Data = Message.ToArray();
                Message = null;
                Owner.webSocketMessage(Data);
            }
            return true;
        }

        /// <summary>
        /// Builds one unfragmented, unmasked server frame with FIN set. Payloads under 126 bytes
        /// use a 2-byte header, those up to 65535 a 4-byte header with a 16-bit length, and larger
        /// ones a 10-byte header with a 64-bit big-endian length; a 300-byte text payload gets 81
        /// 7E 01 2C in front.
        /// </summary>
        internal static byte[] frame(int Opcode, byte[] Payload)
        {
            int HeaderLength = Payload.Length < 126 ? 2 : Payload.Length <= 0xFFFF ? 4 : 10;
            byte[] Data = new byte[HeaderLength + Payload.Length];
            Data[0] = (byte) (0x80 | Opcode);

            if (Payload.Length < 126)
                Data[1] = (byte) Payload.Length;
            else if (Payload.Length <= 0xFFFF)
            {
                Data[1] = 126;
                Data[2] = (byte) (Payload.Length >> 8);
                Data[3] = (byte) Payload.Length;
            }
            else
            {
                Data[1] = 127;
                ulong Length = (ulong) Payload.Length;
                for (int index = 9; index >= 2; index--)
                {
                    Data[index] = (byte) (Length & 0xFF);
                    Length >>= 8;
                }
            }

            Buffer.BlockCopy(Payload, 0, Data, HeaderLength, Payload.Length);
            return Data;
        }
    }
}

namespace Holo.Socketservers
{
    /// <summary>
    /// The web port. Every connection is a WebSocket to the camera that came through a reverse
    /// proxy; the camera reads the client's address from the proxy headers.
    /// </summary>
    public static class webSocketServer
    {
        /// <summary>
        /// Listening socket shared by Init and every accept callback.
        /// </summary>
        private static Socket socketHandler;

        /// <summary>
        /// Port actually bound, as reported by gameSocketServer.listen.
        /// </summary>
        internal static int Port;

        /// <summary>
        /// Starts one asynchronous accept, and each completion starts the next, so at most one
        /// accept is pending at a time.
        /// </summary>
        internal static void Init(string bindIP, int bindPort)
        {
            socketHandler = gameSocketServer.listen(bindIP, bindPort, out Port);
            Out.WriteLine("Web server listening on " + bindIP + ":" + Port + ".", Out.logFlags.ImportantAction);
            socketHandler.BeginAccept(connectionRequest, null);
        }

        /// <summary>
        /// Hands each accepted socket and its remote address to musCameraConnection.StartWebSocket,
        /// then starts the next accept even after a failure, so a single failed accept does not
        /// stop the listener.
        /// </summary>
        private static void connectionRequest(IAsyncResult iAr)
        {
            try
            {
                Socket Connection = socketHandler.EndAccept(iAr);
                string IP = ((System.Net.IPEndPoint)Connection.RemoteEndPoint).Address.ToString();
                Mus.musCameraConnection.StartWebSocket(Connection, IP, true);
            }
            catch (Exception e)
            {
                Out.WriteError("Web server: a connection could not be accepted: " + e.Message);
            }
            socketHandler.BeginAccept(connectionRequest, null);
        }
    }
}
