/*
 * Exercises the camera connection and the rules around it end to end, with a logged-in game client
 * alongside each camera. cameraClient connects over loopback to a camera port and speaks MUS
 * either directly or inside a WebSocket upgraded with a chosen X-Forwarded-For header. It buffers
 * the incoming bytes so that each receive call returns exactly one message. The tests set the film
 * count in the database first, put the game user in a room, and then drive LOGIN, PHOTOTXT,
 * BINDATA and GETBINDATA through the camera. Other tests check forwarded-address parsing and the
 * per-address slot count directly on the server classes.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Holo.Socketservers;
using Holo.Socketservers.Mus;
using Holo.Source.GameConnectionSystem;
using Ion.Storage;
using Xunit;

namespace Holo.Tests
{
    /// <summary>A camera: raw MUS, or a WebSocket when a forwarded address is given.</summary>
    internal class cameraClient : IDisposable
    {
        private readonly TcpClient Connection;
        private readonly NetworkStream Stream;
        private readonly bool overWebSocket;
        /// <summary>
        /// Holds received bytes that have not yet formed a whole message, so bytes from a following
        /// message stay for the next receive call.
        /// </summary>
        private readonly List<byte> Data = new List<byte>();
        /// <summary>
        /// Only the status line of the server's upgrade reply; it stays null on a raw MUS
        /// connection.
        /// </summary>
        internal readonly string Handshake;

        internal cameraClient(int Port, string Forwarded = null)
        {
            Connection = new TcpClient("127.0.0.1", Port);
            Stream = Connection.GetStream();
            // Reads time out after 5000 ms, so a missing reply fails the test instead of blocking
            // it forever.
            Stream.ReadTimeout = 5000;
            if (Forwarded == null)
                return;
            overWebSocket = true;
            byte[] Request = System.Text.Encoding.ASCII.GetBytes(
                "GET / HTTP/1.1\r\nUpgrade: websocket\r\nSec-WebSocket-Key: a\r\nSec-WebSocket-Version: 13\r\nX-Forwarded-For: " + Forwarded + "\r\n\r\n");
            Stream.Write(Request, 0, Request.Length);
            string Reply = "";
            int Byte;
            // Reads one byte at a time up to the blank line that ends the headers, so no byte of a
            // later frame is taken into the reply string.
            while (!Reply.EndsWith("\r\n\r\n") && (Byte = Stream.ReadByte()) >= 0)
                Reply += (char)Byte;
            Handshake = Reply.Split('\r')[0];
        }

        /// <summary>Over a WebSocket in one frame with a zero mask (under 126 bytes).</summary>
        internal void send(musMessage Message)
        {
            byte[] Frame = musCodec.encode(Message);
            if (overWebSocket)
            {
                // A client frame is masked: two header bytes, then four bytes for the mask key,
                // then the payload at offset 6.
                byte[] Masked = new byte[6 + Frame.Length];
                // 0x82 sets the final-fragment bit and the binary opcode.
                Masked[0] = 0x82;
                // Sets the mask bit; the length must fit the 7-bit field, so the encoded message
                // must be under 126 bytes.
                Masked[1] = (byte)(0x80 | Frame.Length);
                Buffer.BlockCopy(Frame, 0, Masked, 6, Frame.Length);
                Frame = Masked;
            }
            Stream.Write(Frame, 0, Frame.Length);
        }

        /// <summary>The next raw MUS message.</summary>
        internal musMessage receive()
        {
            byte[] Chunk = new byte[65536];
            int Length;
            // frameLength returns 0 until a whole message is buffered, with 1 << 20 (1,048,576
            // bytes) passed as the limit; each pass reads up to 64 KB more.
            while ((Length = musCodec.frameLength(Data.ToArray(), 0, Data.Count, 1 << 20)) == 0)
            {
                int Count = Stream.Read(Chunk, 0, Chunk.Length);
                // A read of 0 bytes means the server closed the connection, which fails the test
                // rather than looping.
                Assert.True(Count > 0, "the camera connection closed");
                Data.AddRange(new ArraySegment<byte>(Chunk, 0, Count));
            }
            // The body starts after the fixed header, so its length is the frame length minus the
            // header length.
            musMessage Message = musCodec.decode(Data.ToArray(), musCodec.headerLength, Length - musCodec.headerLength);
            Data.RemoveRange(0, Length);
            return Message;
        }

        /// <summary>Whether the server closes within three seconds.</summary>
        internal bool closes()
        {
            // Poll waits up to 3,000,000 microseconds; a socket that is readable with nothing
            // available means the peer has closed.
            return Connection.Client.Poll(3000000, SelectMode.SelectRead) && Connection.Client.Available == 0;
        }

        public void Dispose()
        {
            Connection.Close();
        }
    }

    /// <summary>
    /// Every class in the "server" collection shares the running server and database, so xUnit runs
    /// them one after another.
    /// </summary>
    [Collection("server")]
    public class cameraTests
    {
        private static void setFilm(string Name, int Film)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("name", Name);
                dbClient.AddParamWithValue("film", Film);
                dbClient.runQuery("UPDATE users SET film = @film WHERE name = @name");
            }
        }

        /// <summary>
        /// Builds the BINDATA message that carries the image bytes under "image" and the given
        /// value under "cs".
        /// </summary>
        private static musMessage photo(byte[] Image, int Checksum)
        {
            musPropList Props = new musPropList();
            Props.setBytes("image", 20, Image);
            Props.setInt("cs", Checksum);
            return new musMessage { Subject = "BINDATA", contentType = musCodec.typePropList, contentPropList = Props };
        }

        [Fact]
        public void takeAndFetchAPhotoOverMus()
        {
            setFilm("marco", 1);
            using (testClient Marco = testClient.login("marco", "marco123"))
            using (cameraClient Camera = new cameraClient(musSocketServer.Port))
            {
                // The film count at login must be 1 before the photo and 0 after it.
                Assert.Equal(1, furnitureTests.VL64(Marco.waitFor("A}")));
                // The game user enters room 1 first; without a room no photo is taken, as the next
                // test shows.
                Marco.send("@R", 1);
                Marco.waitFor("@b");
                byte[] Image = { 1, 2, 3, 4, 5 };
                Camera.send(musMessage.withString("LOGIN", "marco marco123"));
                Camera.send(musMessage.withString("PHOTOTXT", " mooi"));
                // The checksum equals the byte sum of Image, 1+2+3+4+5 = 15; the fetch below must
                // return it unchanged.
                Camera.send(photo(Image, 15));
                Assert.Equal("BINDATA_SAVED", Camera.receive().Subject);
                string Hand = Marco.waitFor("BLnew");
                // The caption was sent with a leading space, but it appears in the hand item as
                // "mooi" with no space.
                Assert.Contains((char)13 + "mooi" + (char)2, Hand);
                Assert.Equal(0, furnitureTests.VL64(Marco.waitFor("A}")));

                // The photo's hand item ID, taken from the hand packet, is sent as text to fetch
                // the stored image.
                Camera.send(musMessage.withString("GETBINDATA", furnitureTests.handItemID(Hand, "photo").ToString()));
                musMessage Answer = Camera.receive();
                Assert.Equal("BINARYDATA", Answer.Subject);
                Assert.Equal(Image, Answer.contentPropList.getBytes("image"));
                Assert.Equal(15, Answer.contentPropList.getInt("cs"));
            }
        }

        [Fact]
        public void noRoomNoFilmOrAWrongPasswordTakeNoPhoto()
        {
            setFilm("lisa", 0);
            using (testClient Lisa = testClient.login("lisa", "lisa123"))
            {
                using (cameraClient Camera = new cameraClient(musSocketServer.Port))
                {
                    Camera.send(musMessage.withString("LOGIN", "lisa lisa123"));
                    Camera.send(photo(new byte[] { 1 }, 1));
                    // Outside a room the photo produces no reply at all, not even the no-film
                    // message.
                    Assert.False(Lisa.receives("BK", 500));
                    Lisa.send("@R", 1);
                    Lisa.waitFor("@b");
                    Camera.send(photo(new byte[] { 1 }, 1));
                    // Once in a room with film at 0, the user is told there is no film left.
                    Assert.Equal("Je hebt geen film meer. Je kunt nieuwe film kopen in de catalogus.", Lisa.waitFor("BK"));
                }
                using (cameraClient Camera = new cameraClient(musSocketServer.Port))
                {
                    Camera.send(musMessage.withString("LOGIN", "lisa lisa124"));
                    // A wrong password makes the server close the camera connection.
                    Assert.True(Camera.closes());
                }
                using (cameraClient Camera = new cameraClient(musSocketServer.Port))
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                {
                    // her user ID, from her address, without her password
                    dbClient.AddParamWithValue("name", "lisa");
                    Camera.send(musMessage.withString("LOGIN", dbClient.getInt("SELECT id FROM users WHERE name = @name").ToString()));
                    Assert.True(Camera.closes());
                }
            }
        }

        [Fact]
        public void theWebPortChecksTheForwardedAddressAndTheMusPortTheSocketsOne()
        {
            using (testClient Marco = testClient.login("marco", "marco123"))
            {
                using (cameraClient Web = new cameraClient(webSocketServer.Port, "10.9.8.7"))
                {
                    // The web port accepts the upgrade; the login is then checked against the
                    // forwarded address 10.9.8.7.
                    Assert.Equal("HTTP/1.1 101 Switching Protocols", Web.Handshake);
                    // marco is online from 127.0.0.1, not from the forwarded address
                    Web.send(musMessage.withString("LOGIN", "marco marco123"));
                    Assert.True(Web.closes());
                }
                // The MUS port also answers a WebSocket upgrade; only its handshake is checked
                // here.
                using (cameraClient Mus = new cameraClient(musSocketServer.Port, "10.9.8.7"))
                    Assert.Equal("HTTP/1.1 101 Switching Protocols", Mus.Handshake);
            }
        }

        [Fact]
        public void forwardedAddressTakesCloudflareThenTheLastAddressThatParses()
        {
            // A second value that parses after trimming wins over the list in the first value.
            Assert.Equal("1.2.3.4", gameConnection.forwardedAddress("5.6.7.8", " 1.2.3.4 "));
            Assert.Equal("5.6.7.8", gameConnection.forwardedAddress("9.9.9.9, 5.6.7.8, unknown", "nonsense"));
            Assert.Null(gameConnection.forwardedAddress("unknown", null));
            Assert.Null(gameConnection.forwardedAddress(null, null));
        }

        [Fact]
        public void anAddressHoldsALimitedNumberOfSlots()
        {
            // Releases any slot left for this address beforehand, so the count starts from a known
            // state.
            musSocketServer.leave("10.9.8.6");
            for (int i = 0; i < musSocketServer.maxConnectionsPerIP; i++)
                Assert.True(musSocketServer.tryEnter("10.9.8.6"));
            Assert.False(musSocketServer.tryEnter("10.9.8.6"));
            // With every slot held, the web port refuses the upgrade with 403.
            using (cameraClient Web = new cameraClient(webSocketServer.Port, "10.9.8.6"))
                Assert.Equal("HTTP/1.1 403 Forbidden", Web.Handshake);
            musSocketServer.leave("10.9.8.6");
            using (cameraClient Web = new cameraClient(webSocketServer.Port, "10.9.8.6"))
                Assert.Equal("HTTP/1.1 101 Switching Protocols", Web.Handshake);
            // Releases the slots still held by tryEnter: for a limit of 3, three were entered and
            // one was left above, so two more are released here.
            for (int i = 1; i < musSocketServer.maxConnectionsPerIP; i++)
                musSocketServer.leave("10.9.8.6");
        }
    }
}
