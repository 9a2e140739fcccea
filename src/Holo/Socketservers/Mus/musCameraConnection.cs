/*
 * Serves a photo camera speaking MUS over a raw TCP socket or inside WebSocket messages, and ties
 * it to one online player. Incoming bytes collect in a growable buffer, `processFrames` cuts them
 * into MUS frames through `musCodec`, and `handleMessage` dispatches each one: handshake reply,
 * login, photo caption, photo upload through `cameraManager`, and throttled photo download. Raw
 * connections begin in `Start` with bytes already read by the caller. WebSocket connections go
 * through `webSocketReader`, which calls back through the `webSocketOwner` members and feeds whole
 * payloads into the same buffer path. A one-shot idle timer and `Close`, which runs only once and
 * gives back the per-address slot in `musSocketServer`, end every connection.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Holo.Managers;
using Holo.Source.GameConnectionSystem;
using Holo.Virtual.Users;

namespace Holo.Socketservers.Mus
{
    /// <summary>
    /// Serves photocameras.
    ///
    /// A camera speaks MUS over a TCP connection, either directly or inside WebSocket frames.
    /// </summary>
    internal class musCameraConnection : webSocketOwner
    {
        private readonly Socket Connector;
        private string remoteIP, slotIP;   // IP the slot is counted under; becomes the forwarded address when the request came through the web server. Guarded by slotLock.
        private readonly webSocketReader webSocket;   // non-null when the camera connected over a WebSocket
        private readonly object slotLock = new object();
        private bool viaWebServer;         // true when dispatched by the web server
        /// <summary>
        /// Holds `Buffered` bytes of not-yet-parsed data, always starting at index 0, because
        /// `processFrames` moves leftover bytes to the front.
        /// </summary>
        private byte[] Buffer = new byte[receiveChunkSize];
        private int Buffered;
        /// <summary>
        /// Set by PHOTOTXT and used by the next photo save; cleared only when a save succeeds.
        /// </summary>
        private string photoText = "";

        private const int maxFrameBodyLength = 1048576;   // 1 MiB per frame body
        private readonly byte[] receiveChunk = new byte[receiveChunkSize];
        private readonly object sendLock = new object();
        private Timer idleTimer;
        private int closed;                // 0 open, 1 closed. Interlocked prevents double-close.
        private int userID;                // Once login succeeds, camera commands belong to it.
        private int downloadWindowStart, downloadsInWindow;   // BINDATA_GET throttle window
        private int pingWindowStart, pingsInWindow;           // WebSocket PING throttle window

        private const int receiveChunkSize = 8192;
        private const int idleTimeoutMilliseconds = 300000;   // 5 minutes
        private const int sendTimeoutMilliseconds = 10000;    // 10 seconds
        private const int maxDownloadsPerWindow = 20;         // photo downloads per 10s window
        private const int downloadWindowMilliseconds = 10000;
        private const int handshakeTimeoutMilliseconds = 10000;
        private const int maxPingsPerWindow = 20;             // WebSocket PINGs per 10s window
        private const int pingWindowMilliseconds = 10000;

        private musCameraConnection(Socket Connector, string remoteIP, bool overWebSocket)
        {
            this.Connector = Connector;
            this.remoteIP = remoteIP;
            // The reader's message limit is the largest MUS frame body plus the MUS header, so one
            // full-size frame fits in a single WebSocket message.
            if (overWebSocket) webSocket = new webSocketReader(this, maxFrameBodyLength + musCodec.headerLength);
        }

        internal static void Start(Socket Connector, string remoteIP, byte[] firstData, int firstCount)
        {
            // The caller has already read `firstCount` bytes from this socket, and the slot is
            // counted under the socket address, so `Close` gives it back under that address.
            musCameraConnection instance = new musCameraConnection(Connector, remoteIP, false);
            instance.slotIP = remoteIP;
            instance.begin(firstData, firstCount);
        }

        /// <summary>
        /// Starts a camera that connects over a WebSocket.
        /// </summary>
        internal static void StartWebSocket(Socket Connector, string remoteIP, bool viaWebServer)
        {
            musCameraConnection instance = new musCameraConnection(Connector, remoteIP, true);
            instance.viaWebServer = viaWebServer;
            // A connection dispatched by the web server takes its slot only in `acceptWebSocket`.
            // If it closes before then, `slotIP` is still null and `Close` gives nothing back.
            if (!viaWebServer) instance.slotIP = remoteIP;
            try
            {
                Connector.SendTimeout = sendTimeoutMilliseconds;
            }
            catch
            {
            }
            // The first timeout is the 10 s handshake limit. `webSocketOpened` and each decoded
            // frame extend it to the 5 minute idle limit.
            instance.idleTimer = new Timer(instance.onIdle, null, handshakeTimeoutMilliseconds, Timeout.Infinite);
            instance.beginReceive();
        }

        private void begin(byte[] firstData, int firstCount)
        {
            try
            {
                Connector.SendTimeout = sendTimeoutMilliseconds;
            }
            catch
            {
            }
            idleTimer = new Timer(onIdle, null, idleTimeoutMilliseconds, Timeout.Infinite);

            try
            {
                // The pre-read bytes go through the same path as later reads. A partial frame
                // simply stays buffered until the next receive completes it.
                if (!append(firstData, firstCount) || !processFrames())
                {
                    Close();
                    return;
                }
            }
            catch (Exception ex)
            {
                Out.WriteError("MUS camera error from " + remoteIP + ": " + ex.Message);
                Close();
                return;
            }

            beginReceive();
        }

        private void beginReceive()
        {
            if (closed == 1) return;
            try
            {
                Connector.BeginReceive(receiveChunk, 0, receiveChunk.Length, SocketFlags.None, dataArrival, null);
            }
            catch
            {
                Close();
            }
        }

        /// <summary>
        /// Only one receive is outstanding at a time, and the next one is armed only after this
        /// chunk is handled, so the buffer is never touched by two receives at once. A zero-byte
        /// read means the peer closed.
        /// </summary>
        private void dataArrival(IAsyncResult iAr)
        {
            int amount;
            try
            {
                amount = Connector.EndReceive(iAr);
            }
            catch
            {
                Close();
                return;
            }

            if (amount <= 0)
            {
                Close();
                return;
            }

            try
            {
                if (webSocket != null)
                    webSocket.receive(receiveChunk, amount);
                else if (!append(receiveChunk, amount) || !processFrames())
                {
                    Close();
                    return;
                }
            }
            catch (Exception ex)
            {
                Out.WriteError("MUS camera error from " + remoteIP + ": " + ex.Message);
                Close();
                return;
            }

            beginReceive();
        }

        private bool append(byte[] Data, int Count)
        {
            if (Count <= 0) return true;

            int required = Buffered + Count;
            // The cap is one maximum frame plus one receive chunk plus a header, so a full frame
            // can be buffered along with the start of the next one. Anything larger closes the
            // connection.
            if (required > maxFrameBodyLength + receiveChunkSize + musCodec.headerLength) return false;
            if (required > Buffer.Length)
            {
                // Doubles until the data fits. For example, a length of 8192 with 20000 bytes
                // needed grows to 16384, then 32768.
                int newSize = Buffer.Length * 2;
                while (newSize < required) newSize *= 2;

                byte[] newBuffer = new byte[newSize];
                System.Buffer.BlockCopy(Buffer, 0, newBuffer, 0, Buffered);
                Buffer = newBuffer;
            }

            System.Buffer.BlockCopy(Data, 0, Buffer, Buffered, Count);
            Buffered += Count;
            return true;
        }

        private bool processFrames()
        {
            int offset = 0;

            while (closed == 0)
            {
                int totalLength;
                try
                {
                    // Returns 0 while the frame is incomplete, otherwise the full frame length
                    // including the header. A `musFormatException` ends the connection.
                    totalLength = musCodec.frameLength(Buffer, offset, Buffered - offset, maxFrameBodyLength);
                }
                catch (musFormatException)
                {
                    return false;
                }

                if (totalLength == 0) break;

                musMessage Message;
                try
                {
                    Message = musCodec.decode(Buffer, offset + musCodec.headerLength, totalLength - musCodec.headerLength);
                }
                catch (musFormatException)
                {
                    return false;
                }

                offset += totalLength;
                // Only complete frames reset the idle timer, so a peer trickling bytes that never
                // form a frame still times out.
                resetIdleTimer();
                if (!handleMessage(Message)) return false;
            }

            // Moves any unparsed tail to the front. For example, with 100 bytes buffered and 60
            // consumed, 40 bytes move to index 0 and `Buffered` becomes 40.
            if (offset > 0)
            {
                int remaining = Buffered - offset;
                if (remaining > 0) System.Buffer.BlockCopy(Buffer, offset, Buffer, 0, remaining);
                Buffered = remaining;
            }

            // Once empty, a buffer grown beyond 65536 bytes goes back to a single chunk, so a big
            // upload does not keep its memory.
            if (Buffered == 0 && Buffer.Length > receiveChunkSize * 8)
                Buffer = new byte[receiveChunkSize];

            // Returns false when a handler closed the connection, so callers also call `Close`,
            // which then does nothing.
            return closed == 0;
        }

        private bool handleMessage(musMessage Message)
        {
            switch (Message.Subject)
            {
                case "Logon":
                    send(musMessage.withString("Logon", "Habbod1: Habbo Hotel shockwave emulator"));
                    send(musMessage.withString("HELLO", ""));
                    return true;

                case "LOGIN":
                    // A refused login returns false, and the whole connection is closed.
                    return login(Message.contentString);

                case "PHOTOTXT":
                    // Text belongs to the next captured photo.
                    if (userID > 0)
                    {
                        string text = Message.contentString;
                        // The first character of the content is dropped before cleaning; empty
                        // content gives an empty caption.
                        photoText = cameraManager.cleanPhotoText(text.Length > 0 ? text.Substring(1) : "");
                    }
                    return true;

                case "BINDATA":
                    saveBinaryData(Message);
                    return true;

                case "GETBINDATA":
                    sendBinaryData(Message.contentString);
                    return true;

                default:
                    return true;
            }
        }

        private bool login(string Content)
        {
            // A camera that is logged in stays with its user.
            if (userID > 0) return true;

            // Splitting into at most two parts keeps spaces inside the password. Without a space,
            // `data` has one element, so `data[0]` always exists.
            string[] data = (Content ?? "").Trim().Split(new char[] { ' ' }, 2);
            string name = data[0];
            virtualUser User = null;

            // A name and password must identify an online player from the same address.
            if (data.Length == 2 &&
                name.Length > 0 && name.Length <= 50 &&
                data[1].Length > 0 && data[1].Length <= 100)
            {
                virtualUser candidate = findOnlineUserByName(name);
                if (candidate != null && passwordMatches(candidate.userID, data[1])) User = candidate;
            }

            // A numeric name is taken as the user ID of an online player from the same address,
            // with that user's password.
            if (User == null && data.Length == 2 && name.Length > 0 && name.Length <= 10 && isDigits(name))
            {
                int UserID;
                if (int.TryParse(name, out UserID))
                {
                    virtualUser candidate = userManager.getUser(UserID);
                    // As with the name path, the player must be logged in and on the same address
                    // as this connection.
                    if (candidate != null && candidate._isLoggedIn && candidate.IP == remoteIP && passwordMatches(UserID, data[1]))
                        User = candidate;
                }
            }

            if (User == null)
            {
                Out.WriteError("[MUS] Camera login refused for " + remoteIP);
                return false;
            }

            // Set once; `login` returns early afterwards, so a later LOGIN cannot switch users.
            userID = User.userID;
            return true;
        }

        private void saveBinaryData(musMessage Message)
        {
            if (userID <= 0) return;

            virtualUser User = userManager.getUser(userID);
            // Checked again at save time, because the player may have gone offline or changed
            // address since login.
            if (User == null || User.IP != remoteIP) return;
            // Only a user in a room can take a photo.
            if (User.Room == null || User.roomUser == null) return;

            musPropList data = Message.contentPropList;
            if (data == null) return;

            byte[] image = data.getBytes("image");
            int checksum = data.getInt("cs");
            if (image == null || image.Length <= 0 || image.Length > cameraManager.maxPhotoBytes) return;

            int photoID = cameraManager.savePhoto(userID, image, checksum, photoText);
            // A photo ID of 0 sends the player an out-of-film message on their game connection and
            // refreshes their film count.
            if (photoID == 0)
            {
                User.sendData("BKJe hebt geen film meer. Je kunt nieuwe film kopen in de catalogus.");
                User.sendFilm();
                return;
            }

            photoText = "";
            send(musMessage.withString("BINDATA_SAVED", photoID.ToString()));
            User.refreshHand("new");
            User.sendFilm();
        }

        private void sendBinaryData(string Content)
        {
            if (userID <= 0) return;

            // Camera downloads are capped per time window.
            int now = Environment.TickCount;
            // A window starts on the first call or once more than 10 s have passed since it began.
            // The 21st download inside a window is silently dropped. Int subtraction keeps the gap
            // right across `TickCount` wrap-around.
            if (downloadsInWindow == 0 || now - downloadWindowStart > downloadWindowMilliseconds)
            {
                downloadWindowStart = now;
                downloadsInWindow = 0;
            }
            if (++downloadsInWindow > maxDownloadsPerWindow) return;

            // Only the first space-separated token is read as the photo ID; the rest is ignored.
            string[] parts = (Content ?? "").Trim().Split(new char[] { ' ' });
            string text = parts[0];

            int photoID;
            if (text.Length == 0 || text.Length > 10 || !int.TryParse(text, out photoID) || photoID <= 0) return;

            byte[] image;
            int taken, checksum;
            if (!cameraManager.getPhoto(photoID, out image, out taken, out checksum)) return;

            musPropList data = new musPropList();
            data.setBytes("image", 20, image);
            data.setString("time", cameraManager.formatPhotoDate(taken));
            data.setInt("cs", checksum);

            musMessage Result = new musMessage();
            Result.Subject = "BINARYDATA";
            Result.contentType = musCodec.typePropList;
            Result.contentPropList = data;
            send(Result);
        }

        /// <summary>
        /// Over WebSocket the MUS bytes are wrapped in a binary frame, and anything sent before the
        /// handshake opens the socket is silently dropped.
        /// </summary>
        private void send(musMessage Message)
        {
            byte[] Data = musCodec.encode(Message);
            // Frames go out only on an open WebSocket.
            if (webSocket != null)
            {
                if (!webSocket.isOpen) return;
                Data = webSocketReader.frame(webSocketReader.binaryMessage, Data);
            }
            sendBytes(Data);
        }

        private void sendBytes(byte[] Data)
        {
            // Serializes writes so frames sent from different threads never interleave on the
            // socket.
            lock (sendLock)
            {
                if (closed == 1) return;

                try
                {
                    Connector.Send(Data);
                }
                catch
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Called with the parsed handshake request. Connections dispatched by the web server take
        /// the real client address from the forwarded headers, falling back to the socket address,
        /// and take a slot for it; returning false rejects the handshake.
        /// </summary>
        bool webSocketOwner.acceptWebSocket(webSocketRequest Request)
        {
            // The slot decision happens after the client's request is actually read.
            if (!viaWebServer) return true;

            string forwarded = gameConnection.forwardedAddress(Request.ForwardedFor, Request.CloudflareIP) ?? remoteIP;
            if (!musSocketServer.tryEnter(forwarded)) return false;

            lock (slotLock)
            {
                // If `Close` already ran, it found `slotIP` null and gave nothing back, so the
                // slot just taken is returned here. Otherwise it is recorded for `Close` to
                // return.
                if (closed == 1)
                {
                    musSocketServer.leave(forwarded);
                    return false;
                }
                slotIP = forwarded;
            }
            // From here on, login and upload address checks compare against the forwarded address.
            remoteIP = forwarded;
            return true;
        }

        void webSocketOwner.webSocketOpened()
        {
            resetIdleTimer();
        }

        void webSocketOwner.webSocketMessage(byte[] Message)
        {
            // MUS frames may span several WebSocket messages, because payloads join the same
            // buffer used by raw connections.
            if (!append(Message, Message.Length) || !processFrames()) Close();
        }

        bool webSocketOwner.webSocketPing()
        {
            // Pings are throttled per time window.
            int now = Environment.TickCount;
            if (pingsInWindow == 0 || now - pingWindowStart > pingWindowMilliseconds)
            {
                pingWindowStart = now;
                pingsInWindow = 0;
            }
            // Tells the reader whether this ping is within the limit of 20 per 10 s window, using
            // the same window rule as downloads.
            return ++pingsInWindow <= maxPingsPerWindow;
        }

        void webSocketOwner.webSocketSend(byte[] Data)
        {
            sendBytes(Data);
        }

        void webSocketOwner.webSocketClose()
        {
            Close();
        }

        bool webSocketOwner.webSocketClosed
        {
            get { return closed == 1; }
        }

        private void resetIdleTimer()
        {
            try
            {
                // After `Close` has disposed the timer, `Change` throws, and the exception is
                // swallowed.
                idleTimer.Change(idleTimeoutMilliseconds, Timeout.Infinite);
            }
            catch
            {
            }
        }

        private void onIdle(object State)
        {
            Close();
        }

        internal void Close()
        {
            // Only the first caller, whether the timer, a receive or a send failure, tears the
            // connection down.
            if (Interlocked.Exchange(ref closed, 1) == 1) return;

            try
            {
                idleTimer.Dispose();
            }
            catch
            {
            }

            try
            {
                Connector.Shutdown(SocketShutdown.Both);
            }
            catch
            {
            }

            try
            {
                Connector.Close();
            }
            catch
            {
            }

            string slot;
            // The slot address is read and cleared under `slotLock`, matching `acceptWebSocket`,
            // so it is returned exactly once.
            lock (slotLock) { slot = slotIP; slotIP = null; }
            if (slot != null) musSocketServer.leave(slot);
        }

        private virtualUser findOnlineUserByName(string Name)
        {
            // Returns the first logged-in player whose name matches ignoring case and whose
            // address equals this connection's.
            foreach (virtualUser User in userManager.getUsersSnapshot())
            {
                if (User != null && User._isLoggedIn &&
                    string.Equals(User._Username, Name, StringComparison.OrdinalIgnoreCase) &&
                    User.IP == remoteIP)
                    return User;
            }
            return null;
        }

        private static bool passwordMatches(int userID, string Password)
        {
            // A parameterized query reports whether a users row has both this ID and this
            // password.
            using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                dbClient.AddParamWithValue("password", Password);
                return dbClient.findsResult("SELECT id FROM users WHERE id = @userid AND password = @password LIMIT 1");
            }
        }

        /// <summary>
        /// Only ASCII digits pass, and empty text fails. Values too large for an int are still
        /// rejected by `int.TryParse` in `login`.
        /// </summary>
        private static bool isDigits(string Text)
        {
            foreach (char C in Text)
                if (C < '0' || C > '9') return false;

            return Text.Length > 0;
        }
    }
}
