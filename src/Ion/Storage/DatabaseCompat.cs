using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Holo;
using Encoding = System.Text.Encoding;

namespace Ion.Storage
{
	/// <summary>
	/// Keeps MariaDB 10.10 and newer servers usable with the old MySQL connector.
	/// The old connector sends SHOW COLLATION, whose result no longer suits it on these servers.
	/// A tiny loopback TCP proxy watches the command exchange and resends an equivalent query that uses
	/// FULL_COLLATION_NAME. No client or server package is changed.
	/// </summary>
	public static class DatabaseCompat
	{
		static readonly object installLock = new object();
		static readonly Dictionary<string, compatProxy> proxies = new Dictionary<string, compatProxy>();
		static bool charSetsPatched;

		/// <summary>Registers the new UCA charsets that an older connector rejects during connect.</summary>
		static void patchCharacterSets()
		{
			try
			{
				Assembly connectorAssembly = typeof(MySql.Data.MySqlClient.MySqlConnection).Assembly;
				Type mapType = connectorAssembly.GetType("MySql.Data.MySqlClient.CharSetMap");
				Type characterSetType = connectorAssembly.GetType("MySql.Data.MySqlClient.CharacterSet");
				if (mapType == null || characterSetType == null) return;

				FieldInfo mapField = mapType.GetField("mapping",
					BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
				if (mapField == null) return;
				IDictionary map = mapField.GetValue(null) as IDictionary;
				if (map == null) return;

				FieldInfo lockField = mapType.GetField("lockObject",
					BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
				object mapLock = lockField != null ? lockField.GetValue(null) : null;

				string[] names = { "utf8mb4", "utf8mb3", "utf16", "utf16le", "utf32", "geostd8" };
				// .NET names of the matching MySQL character sets, and their maximum character width
				string[] netNames = { "utf-8", "utf-8", "utf-16BE", "utf-16", "utf-32BE", "latin1" };
				int[] maxWidths = { 4, 3, 4, 4, 4, 1 };

				// Use the connector's own lock when it has one, so these additions do not race its
				// lookups.
				lock (mapLock ?? map)
				{
					for (int i = 0; i < names.Length; i++)
					{
						// Existing entries keep the connector's own definitions.
						if (map.Contains(names[i])) continue;
						object characterSet = Activator.CreateInstance(characterSetType,
							BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
							new object[] { netNames[i], maxWidths[i] }, null);
						map[names[i]] = characterSet;
					}
				}
			}
			catch (Exception exception)
			{
				Out.WriteError("Database: could not add the new character sets to the connector: " + exception.Message);
			}
		}

		/// <summary>
		/// Resolves the address the connection must use. When the server needs the collation workaround, a
		/// local proxy is returned on a dynamically assigned loopback port.
		/// </summary>
		public static void resolve(string serverHost, uint serverPort, out string connectHost, out uint connectPort)
		{
			connectHost = serverHost;
			connectPort = serverPort;

			lock (installLock)
			{
				if (!charSetsPatched)
				{
					patchCharacterSets();
					// This is set even after a failure (errors are caught inside), so patching
					// runs at most once per process.
					charSetsPatched = true;
				}

				string target = serverHost + ":" + serverPort;

				compatProxy proxy;
				if (!proxies.TryGetValue(target, out proxy))
				{
					proxy = null;
					string serverVersion = readServerVersion(serverHost, (int)serverPort);
					if (needsCollationFix(serverVersion))
					{
						try
						{
							proxy = new compatProxy(serverHost, (int)serverPort);
							Out.WriteLine("Database: " + serverVersion + " - old connector is made compatible through 127.0.0.1:"
								+ proxy.Port + ".", Out.logFlags.ImportantAction);
						}
						catch (Exception exception)
						{
							// This workaround must never take the login path down
							Out.WriteError("Database: could not start the compatibility proxy (" + exception.Message + "); connecting directly.");
							proxy = null;
						}
					}

					// Cache the decision, but never a connection failure, because that server could be expected back soon
					if (serverVersion != null) proxies[target] = proxy;
				}

				if (proxy != null)
				{
					connectHost = "127.0.0.1";
					connectPort = (uint)proxy.Port;
				}
			}
		}

		/// <summary>Reads the server greeting, which contains the MariaDB version since MariaDB 5.5.5.</summary>
		static string readServerVersion(string host, int port)
		{
			try
			{
				using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
				{
					// Timeouts keep a silent server from stalling resolve, which holds
					// installLock.
					socket.ReceiveTimeout = 5000;
					socket.SendTimeout = 5000;
					socket.Connect(resolveAddress(host), port);

					byte[] packet = new byte[512];
					int count = 0;
					// Header plus the start of the server version string is all that is needed.
					// The version string is null terminated, so stop as soon as that terminator arrives.
					while (count < 5 || (count < packet.Length && Array.IndexOf(packet, (byte)0, 5, count - 5) < 0))
					{
						int received = socket.Receive(packet, count, packet.Length - count, SocketFlags.None);
						if (received <= 0) break;
						count += received;
					}
					return parseGreetingVersion(packet, count);
				}
			}
			catch
			{
				// The server is (probably) not up yet; the caller decides what to do
				return null;
			}
		}

		/// <summary>Server version carried by a Protocol::HandshakeV10 Initial Handshake packet (always v10 for MariaDB).</summary>
		internal static string parseGreetingVersion(byte[] packet, int count)
		{
			// Byte 4 is the protocol version. Six bytes are needed for at least one version
			// character.
			if (count < 6 || packet[4] != 10) return null;

			int end = Array.IndexOf(packet, (byte)0, 5, count - 5);
			if (end < 0) return null;

			return Encoding.ASCII.GetString(packet, 5, end - 5);
		}

		/// <summary>True for MariaDB 10.10 and newer.</summary>
		internal static bool needsCollationFix(string version)
		{
			if (version == null || version.IndexOf("MariaDB", StringComparison.OrdinalIgnoreCase) < 0) return false;

			// Servers that prepend a fake 5.5.5- version are normalized back to the real version number
			string number = version;
			// For example, "5.5.5-10.11.2-MariaDB" becomes "10.11.2-MariaDB", so major 10 and
			// minor 11 give true. "10.6.12-MariaDB" gives false.
			if (number.StartsWith("5.5.5-")) number = number.Substring(6);

			string[] parts = number.Split(new char[] { '.', '-' });
			int major, minor;
			if (parts.Length < 2 || !int.TryParse(parts[0], out major) || !int.TryParse(parts[1], out minor)) return false;

			return major > 10 || (major == 10 && minor >= 10);
		}

		internal static IPAddress resolveAddress(string host)
		{
			IPAddress address;
			if (IPAddress.TryParse(host, out address)) return address;

			// IPv4 is preferred because every socket here is InterNetwork.
			foreach (IPAddress candidate in Dns.GetHostAddresses(host))
			{
				if (candidate.AddressFamily == AddressFamily.InterNetwork) return candidate;
			}
			return Dns.GetHostAddresses(host)[0];
		}
	}

	/// <summary>
	/// One loopback proxy per configured database server. It is intentionally transparent: only
	/// the COM_QUERY for SHOW COLLATION is handled; traffic from the server to the client is never changed.
	/// </summary>
	internal sealed class compatProxy
	{
		const int threadStackSize = 256 * 1024;

		readonly Socket listener;
		readonly string serverHost;
		readonly int serverPort;
		internal readonly int Port;

		internal compatProxy(string serverHost, int serverPort)
		{
			this.serverHost = serverHost;
			this.serverPort = serverPort;

			listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			// Port 0 lets the system pick a free loopback port.
			listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
			listener.Listen(100);
			Port = ((IPEndPoint)listener.LocalEndPoint).Port;

			Thread listenerThread = new Thread(acceptLoop, threadStackSize);
			listenerThread.IsBackground = true;
			listenerThread.Name = "Database proxy";
			listenerThread.Start();
		}

		void acceptLoop()
		{
			while (true)
			{
				Socket client;
				try
				{
					client = listener.Accept();
				}
				catch (ObjectDisposedException)
				{
					// Disposing the listener ends this thread.
					return;
				}
				catch (SocketException)
				{
					// A transient accept error pauses the loop, and listening continues.
					Thread.Sleep(100);
					continue;
				}

				try
				{
					new compatProxyConnection(client, serverHost, serverPort).start(threadStackSize);
				}
				catch
				{
					try { client.Close(); } catch { }
				}
			}
		}
	}

	internal sealed class compatProxyConnection
	{
		const int bufferSize = 64 * 1024;
		// A collation query is tiny. Larger commands and data (including long parameters) are passed through.
		const int maxInspectedPayload = 64;

		// Same columns as SHOW COLLATION returns; only the collation name column is adapted.
		const string replacementQuery =
			"SELECT FULL_COLLATION_NAME AS `Collation`, CHARACTER_SET_NAME AS `Charset`, ID AS `Id`, " +
			"IS_DEFAULT AS `Default`, 'Yes' AS `Compiled`, 1 AS `Sortlen` " +
			"FROM information_schema.COLLATION_CHARACTER_SET_APPLICABILITY ORDER BY ID";

		readonly Socket client;
		readonly string serverHost;
		readonly int serverPort;
		readonly byte[] clientBuffer = new byte[bufferSize];
		readonly byte[] serverBuffer = new byte[bufferSize];
		readonly byte[] header = new byte[4];
		readonly byte[] greeting = new byte[512];

		Socket server;
		int threadStackSize;
		int closed;
		int headerCount;
		byte[] smallPacket;
		int smallPacketCount;
		int passThroughRemaining;

		int greetingCount;
		bool greetingDone;
		// Decided per connection from the server greeting
		volatile bool replaceQuery;

		internal compatProxyConnection(Socket client, string serverHost, int serverPort)
		{
			this.client = client;
			this.serverHost = serverHost;
			this.serverPort = serverPort;
		}

		internal void start(int threadStackSize)
		{
			this.threadStackSize = threadStackSize;
			Thread serverThread = new Thread(serverToClient, threadStackSize);
			serverThread.IsBackground = true;
			serverThread.Name = "Database proxy connection";
			serverThread.Start();
		}

		void serverToClient()
		{
			try
			{
				server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				server.Connect(DatabaseCompat.resolveAddress(serverHost), serverPort);
				// Small protocol packets are sent without waiting to be combined.
				client.NoDelay = true;
				server.NoDelay = true;

				Thread clientThread = new Thread(clientToServer, threadStackSize);
				clientThread.IsBackground = true;
				clientThread.Name = "Database proxy connection";
				clientThread.Start();

				while (true)
				{
					int received = server.Receive(serverBuffer, 0, serverBuffer.Length, SocketFlags.None);
					if (received <= 0) return;
					// The greeting is only copied for inspection, and the bytes forwarded are
					// unchanged.
					if (!greetingDone) readGreeting(received);
					sendAll(client, serverBuffer, 0, received);
				}
			}
			catch
			{
				// The connection ended or one side shut the workaround proxy down
			}
			finally
			{
				close();
			}
		}

		/// <summary>Collects the Initial Handshake the server sends first to decide about the collation workaround.</summary>
		void readGreeting(int count)
		{
			int take = Math.Min(count, greeting.Length - greetingCount);
			Buffer.BlockCopy(serverBuffer, 0, greeting, greetingCount, take);
			greetingCount += take;

			string version = DatabaseCompat.parseGreetingVersion(greeting, greetingCount);
			// Decide once the version parses or the buffer is full. An unparsed version yields
			// false, which means plain pass-through.
			if (version != null || greetingCount >= greeting.Length)
			{
				// Checked per connection, so a version change behind the same address is followed.
				replaceQuery = DatabaseCompat.needsCollationFix(version);
				greetingDone = true;
			}
		}

		void clientToServer()
		{
			try
			{
				while (true)
				{
					int received = client.Receive(clientBuffer, 0, clientBuffer.Length, SocketFlags.None);
					if (received <= 0) return;
					forwardClientBytes(clientBuffer, received);
				}
			}
			catch
			{
			}
			finally
			{
				close();
			}
		}

		void forwardClientBytes(byte[] data, int count)
		{
			int offset = 0;
			while (offset < count)
			{
				if (passThroughRemaining > 0)
				{
					int take = Math.Min(passThroughRemaining, count - offset);
					sendAll(server, data, offset, take);
					passThroughRemaining -= take;
					offset += take;
					continue;
				}

				if (smallPacket != null)
				{
					int take = Math.Min(smallPacket.Length - smallPacketCount, count - offset);
					Buffer.BlockCopy(data, offset, smallPacket, smallPacketCount, take);
					smallPacketCount += take;
					offset += take;
					if (smallPacketCount == smallPacket.Length)
					{
						sendSmallPacket();
						smallPacket = null;
						smallPacketCount = 0;
					}
					continue;
				}

				// Header bytes can arrive split across Receive calls, so headerCount and
				// passThroughRemaining carry over between calls.
				header[headerCount++] = data[offset++];
				if (headerCount < 4) continue;

				headerCount = 0;
				// The length is 3 bytes little endian, so 0x0F 0x00 0x00 gives 15. A zero length
				// leaves nothing to pass through.
				int payload = header[0] | (header[1] << 8) | (header[2] << 16);
				byte sequence = header[3];
				// Only a sequence 0 packet starts a new command, and only one of at most 64 bytes
				// can be SHOW COLLATION, so only that case is held back. Every other header goes
				// out at once and its payload is counted down as pass-through. Before the greeting
				// is parsed, replaceQuery is false, so login traffic is never buffered.
				if (replaceQuery && sequence == 0 && payload > 0 && payload <= maxInspectedPayload)
				{
					smallPacket = new byte[4 + payload];
					Buffer.BlockCopy(header, 0, smallPacket, 0, 4);
					smallPacketCount = 4;
				}
				else
				{
					sendAll(server, header, 0, 4);
					passThroughRemaining = payload;
				}
			}
		}

		void sendSmallPacket()
		{
			int payload = smallPacket.Length - 4;
			if (smallPacket[4] == 0x03)
			{
				// Surrounding spaces and trailing semicolons are ignored, so "show collation ;"
				// matches. Any other text, such as a LIKE clause, is forwarded unchanged.
				string query = Encoding.ASCII.GetString(smallPacket, 5, payload - 1).Trim().TrimEnd(';').Trim();
				if (string.Equals(query, "SHOW COLLATION", StringComparison.OrdinalIgnoreCase))
				{
					byte[] replacement = Encoding.ASCII.GetBytes(replacementQuery);
					// Add one for the command byte. The length is written little endian, so a
					// payload of 300 becomes 0x2C 0x01 0x00.
					int newPayload = replacement.Length + 1;
					byte[] packet = new byte[4 + newPayload];
					packet[0] = (byte)(newPayload & 0xff);
					packet[1] = (byte)((newPayload >> 8) & 0xff);
					packet[2] = (byte)((newPayload >> 16) & 0xff);
					// The sequence stays 0 because one command packet is swapped for one, so the
					// server's reply sequence numbers still match what the client expects.
					packet[3] = 0;
					packet[4] = 0x03;
					Buffer.BlockCopy(replacement, 0, packet, 5, replacement.Length);
					sendAll(server, packet, 0, packet.Length);
					return;
				}
			}

			sendAll(server, smallPacket, 0, smallPacket.Length);
		}

		static void sendAll(Socket target, byte[] data, int offset, int count)
		{
			while (count > 0)
			{
				int sent = target.Send(data, offset, count, SocketFlags.None);
				if (sent <= 0) throw new SocketException((int)SocketError.ConnectionReset);
				offset += sent;
				count -= sent;
			}
		}

		void close()
		{
			// Both threads call this, but only the first one closes. Closing both sockets unblocks
			// the other thread's Receive.
			if (Interlocked.Exchange(ref closed, 1) == 1) return;

			try { client.Shutdown(SocketShutdown.Both); } catch { }
			try { client.Close(); } catch { }

			// This is null when the connect to the server failed.
			Socket opened = server;
			if (opened == null) return;
			try { opened.Shutdown(SocketShutdown.Both); } catch { }
			try { opened.Close(); } catch { }
		}
	}
}
