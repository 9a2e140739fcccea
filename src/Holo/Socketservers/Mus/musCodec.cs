/*
 * Converts MUS messages to and from length-prefixed binary frames. frameLength checks a receive
 * buffer to tell whether a whole frame has arrived, decode turns a frame body into a musMessage
 * through the private musReader cursor, and encode serializes a musMessage back into a complete
 * frame. All integers are big-endian. Strings and property values of odd length are followed by
 * one padding byte. Property-list content lives in musPropList, which keeps each entry's raw bytes
 * and type code, and malformed input surfaces as musFormatException.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Holo.Socketservers.Mus
{
    using Encoding = System.Text.Encoding;
    /// <summary>
    /// Raised for malformed or unsupported Zalteto frames.
    /// </summary>
    internal class musFormatException : Exception
    {
        internal musFormatException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Property list encoding Zalteto uses for MUS messages.
    /// </summary>
    internal class musPropList
    {
        /// <summary>
        /// Three parallel lists read together, so entry i is Symbols[i], Types[i] and Data[i];
        /// setBytes is the only method that adds to them, so they always stay the same length.
        /// </summary>
        private readonly List<string> Symbols = new List<string>();
        private readonly List<short> Types = new List<short>();
        private readonly List<byte[]> Data = new List<byte[]>();

        internal int Count
        {
            get { return Symbols.Count; }
        }

        /// <summary>
        /// Appends rather than replaces, so setting the same symbol twice keeps both entries and
        /// getBytes finds the earlier one; a null value is stored as an empty array so
        /// writePropList can always take its length.
        /// </summary>
        internal void setBytes(string Symbol, short Type, byte[] Value)
        {
            Symbols.Add(Symbol);
            Types.Add(Type);
            Data.Add(Value ?? new byte[0]);
        }

        /// <summary>
        /// Stores the int as four big-endian bytes, so 258 becomes 00 00 01 02.
        /// </summary>
        internal void setInt(string Symbol, int Value)
        {
            setBytes(Symbol, musCodec.typeInt, new[]{
                (byte) (Value >> 24), (byte) (Value >> 16), (byte) (Value >> 8), (byte) Value
            });
        }

        internal void setString(string Symbol, string Value)
        {
            setBytes(Symbol, musCodec.typeString, musCodec.textEncoding.GetBytes(Value ?? ""));
        }

        /// <summary>
        /// Returns null when the symbol is absent; the match is case-sensitive and takes the
        /// earliest entry.
        /// </summary>
        internal byte[] getBytes(string Symbol)
        {
            int Index = Symbols.IndexOf(Symbol);
            return Index < 0 ? null : Data[Index];
        }

        /// <summary>
        /// Returns -1 when the symbol is missing or its value is not exactly four bytes, so a
        /// stored -1 reads the same as those cases; the entry's type code is not checked.
        /// </summary>
        internal int getInt(string Symbol)
        {
            byte[] Value = getBytes(Symbol);
            if (Value == null || Value.Length != 4) return -1;
            return (Value[0] << 24) | (Value[1] << 16) | (Value[2] << 8) | Value[3];
        }

        internal string symbolAt(int index)
        {
            return Symbols[index];
        }

        internal short typeAt(int index)
        {
            return Types[index];
        }

        internal byte[] dataAt(int index)
        {
            return Data[index];
        }
    }

    /// <summary>
    /// Simple MUS message model.
    /// </summary>
    internal class musMessage
    {
        public musMessage()
        {
        }

        internal string Subject = "";
        internal string senderID = "";
        internal string[] Receivers = new string[0];
        /// <summary>
        /// With typeNone, encode writes only the two-byte type code and no content; decode leaves
        /// this value when fewer than two body bytes follow the receivers.
        /// </summary>
        internal short contentType = musCodec.typeNone;
        internal string contentString = "";
        internal int contentInt;
        internal musPropList contentPropList;
        internal int errorCode;
        /// <summary>
        /// Filled by decode from the frame; encode ignores it and stamps the current time instead.
        /// </summary>
        internal int timeStamp;

        /// <summary>
        /// Builds a string-content message; a null content becomes an empty string and errorCode
        /// stays 0.
        /// </summary>
        internal static musMessage withString(string Subject, string Content)
        {
            musMessage Message = new musMessage();
            Message.Subject = Subject;
            Message.contentType = musCodec.typeString;
            Message.contentString = Content ?? "";
            return Message;
        }
    }

    internal static class musCodec
    {
        /// <summary>
        /// A frame header is the tag byte, one byte that frameLength ignores and encode sets to
        /// zero, then a four-byte big-endian body length.
        /// </summary>
        internal const int headerLength = 6;
        internal const byte frameTag = (byte) 'r';
        internal const short typeNone = 0;
        internal const short typeInt = 1;
        internal const short typeString = 3;
        internal const short typePropList = 10;

        /// <summary>
        /// Every string in both directions, and the Logon content, goes through this one encoding,
        /// so the peer must use the same one.
        /// </summary>
        internal static readonly Encoding textEncoding = Encoding.Default;
        private static readonly DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Returns 0 while more bytes are needed and the full frame size (header plus body) once
        /// Count covers it; the tag is checked as soon as one byte exists. For example the header
        /// 'r', 0, 0, 0, 0, 10 gives a 10-byte body and a 16-byte frame, so Count 12 returns 0 and
        /// Count 20 returns 16.
        /// </summary>
        internal static int frameLength(byte[] Buffer, int Offset, int Count, int maxBodyLength)
        {
            if (Count < 1) return 0;
            if (Buffer[Offset] != frameTag) throw new musFormatException("Not a MUS frame");
            if (Count < headerLength) return 0;

            int Length = (Buffer[Offset + 2] << 24) | (Buffer[Offset + 3] << 16) |
                         (Buffer[Offset + 4] << 8) | Buffer[Offset + 5];
            // A first length byte of 0x80 or more makes the shifted value negative, so that case
            // is rejected here along with bodies above maxBodyLength.
            if (Length < 0 || Length > maxBodyLength)
                throw new musFormatException("Invalid frame length " + Length);
            return Count < headerLength + Length ? 0 : headerLength + Length;
        }

        /// <summary>
        /// Offset is the first body byte, and fields are read in wire order: error code, time
        /// stamp, subject, sender, receiver list, then content; any read past bodyLength throws
        /// musFormatException.
        /// </summary>
        internal static musMessage decode(byte[] Buffer, int Offset, int bodyLength)
        {
            musReader Reader = new musReader(Buffer, Offset, bodyLength);
            musMessage Message = new musMessage();

            Message.errorCode = Reader.readInt();
            Message.timeStamp = Reader.readInt();
            Message.Subject = Reader.readString();
            Message.senderID = Reader.readString();

            int ReceiverCount = Reader.readInt();
            // Caps the receiver count at 64 so a corrupt count cannot allocate a huge array.
            if (ReceiverCount < 0 || ReceiverCount > 64) throw new musFormatException("Invalid receiver count");
            Message.Receivers = new string[ReceiverCount];
            for (int index = 0; index < ReceiverCount; index++) Message.Receivers[index] = Reader.readString();

            // Zalteto's Logon packet has only one string after the receivers, not the full content header.
            if (Message.Subject == "Logon")
            {
                // This branch takes all remaining body bytes as text, with no length prefix and no
                // type code.
                Message.contentType = typeString;
                Message.contentString = textEncoding.GetString(Reader.readBytes(Reader.Remaining));
            }
            else if (Reader.Remaining >= 2)
            {
                // Content is optional. Unknown type codes are kept in contentType, but their bytes
                // are left unread.
                Message.contentType = Reader.readShort();
                if (Message.contentType == typeInt) Message.contentInt = Reader.readInt();
                else if (Message.contentType == typeString) Message.contentString = Reader.readString();
                else if (Message.contentType == typePropList) Message.contentPropList = readPropList(Reader);
            }
            return Message;
        }

        /// <summary>
        /// The body is built in memory first so its length is known before the header is written.
        /// The sender is always written as System and the receivers as the single entry *, whatever
        /// senderID and Receivers hold.
        /// </summary>
        internal static byte[] encode(musMessage Message)
        {
            using (System.IO.MemoryStream Output = new System.IO.MemoryStream())
            {
                writeInt(Output, Message.errorCode);
                // Seconds since 1970 UTC, cast to int with the fraction dropped.
                writeInt(Output, (int) (DateTime.UtcNow - unixEpoch).TotalSeconds);
                writeString(Output, Message.Subject);
                writeString(Output, "System");
                writeInt(Output, 1);
                writeString(Output, "*");
                writeShort(Output, Message.contentType);

                if (Message.contentType == typeInt) writeInt(Output, Message.contentInt);
                else if (Message.contentType == typeString) writeString(Output, Message.contentString);
                else if (Message.contentType == typePropList) writePropList(Output, Message.contentPropList ?? new musPropList());

                // Bytes 2 to 5 hold the body length big-endian, so a 300-byte body gives 00 00 01
                // 2C.
                byte[] Body = Output.ToArray();
                byte[] Frame = new byte[headerLength + Body.Length];
                Frame[0] = frameTag;
                Frame[1] = 0;
                Frame[2] = (byte) (Body.Length >> 24);
                Frame[3] = (byte) (Body.Length >> 16);
                Frame[4] = (byte) (Body.Length >> 8);
                Frame[5] = (byte) Body.Length;
                Buffer.BlockCopy(Body, 0, Frame, headerLength, Body.Length);
                return Frame;
            }
        }

        /// <summary>
        /// Each entry is a wrapper type, a symbol string, a type code, a length (omitted for
        /// typeInt, which is always four bytes), the value, and a padding byte after odd-length
        /// values. The count and each length are checked before anything is allocated.
        /// </summary>
        private static musPropList readPropList(musReader Reader)
        {
            int Count = Reader.readInt();
            if (Count < 0 || Count > 64) throw new musFormatException("Invalid property list length");

            musPropList Result = new musPropList();
            for (int index = 0; index < Count; index++)
            {
                Reader.readShort(); // wrapper type is always ByteArray
                string Symbol = Reader.readString();
                short Type = Reader.readShort();
                int Length = Type == typeInt ? 4 : Reader.readInt();
                if (Length < 0 || Length > Reader.Remaining) throw new musFormatException("Invalid property length");
                byte[] Value = Reader.readBytes(Length);
                // skipPadding moves only while bytes remain, so an odd-length value that ends the
                // body does not throw.
                if (Length % 2 != 0) Reader.skipPadding();
                Result.setBytes(Symbol, Type, Value);
            }
            return Result;
        }

        /// <summary>
        /// Writes the fields in the order readPropList expects. No length is written for typeInt
        /// entries, so their value must be exactly four bytes for the reader to stay aligned.
        /// </summary>
        private static void writePropList(System.IO.Stream Output, musPropList Props)
        {
            writeInt(Output, Props.Count);
            for (int index = 0; index < Props.Count; index++)
            {
                byte[] Value = Props.dataAt(index);
                // Wrapper type code written for every entry; readPropList reads and discards it.
                writeShort(Output, 2);
                writeString(Output, Props.symbolAt(index));
                writeShort(Output, Props.typeAt(index));
                if (Props.typeAt(index) != typeInt) writeInt(Output, Value.Length);
                Output.Write(Value, 0, Value.Length);
                if (Value.Length % 2 != 0) Output.WriteByte(0);
            }
        }

        /// <summary>
        /// Most significant byte first, so 0x01020304 is written as 01 02 03 04.
        /// </summary>
        private static void writeInt(System.IO.Stream Output, int Value)
        {
            Output.WriteByte((byte) (Value >> 24));
            Output.WriteByte((byte) (Value >> 16));
            Output.WriteByte((byte) (Value >> 8));
            Output.WriteByte((byte) Value);
        }

        private static void writeShort(System.IO.Stream Output, short Value)
        {
            Output.WriteByte((byte) (Value >> 8));
            Output.WriteByte((byte) Value);
        }

        /// <summary>
        /// Writes a four-byte byte count, then the text bytes, then a zero pad when the count is
        /// odd; null is written as an empty string.
        /// </summary>
        private static void writeString(System.IO.Stream Output, string Value)
        {
            byte[] Text = textEncoding.GetBytes(Value ?? "");
            writeInt(Output, Text.Length);
            Output.Write(Text, 0, Text.Length);
            if (Text.Length % 2 != 0) Output.WriteByte(0);
        }

        /// <summary>
        /// Forward-only cursor over Length bytes of a shared buffer starting at Offset; every read
        /// checks the remaining span first and throws musFormatException instead of running past
        /// the end.
        /// </summary>
        private class musReader
        {
            private readonly byte[] Buffer;
            private readonly int End;
            private int Position;

            internal musReader(byte[] Buffer, int Offset, int Length)
            {
                this.Buffer = Buffer;
                this.Position = Offset;
                this.End = Offset + Length;
            }

            internal int Remaining
            {
                get { return End - Position; }
            }

            private void require(int Count)
            {
                if (Count < 0 || Count > End - Position) throw new musFormatException("Frame is cut off");
            }

            internal int readInt()
            {
                require(4);
                int Value = (Buffer[Position] << 24) | (Buffer[Position + 1] << 16) |
                            (Buffer[Position + 2] << 8) | Buffer[Position + 3];
                Position += 4;
                return Value;
            }

            internal short readShort()
            {
                require(2);
                // Cast to short, so a first byte of 0x80 or more yields a negative value.
                short Value = (short) ((Buffer[Position] << 8) | Buffer[Position + 1]);
                Position += 2;
                return Value;
            }

            internal byte[] readBytes(int Count)
            {
                require(Count);
                byte[] Value = new byte[Count];
                System.Buffer.BlockCopy(this.Buffer, Position, Value, 0, Count);
                Position += Count;
                return Value;
            }

            /// <summary>
            /// A zero or negative length returns an empty string after consuming only the four
            /// length bytes, and no padding is skipped in that case.
            /// </summary>
            internal string readString()
            {
                int Length = readInt();
                if (Length <= 0) return "";
                byte[] Text = readBytes(Length);
                if (Length % 2 != 0) skipPadding();
                return textEncoding.GetString(Text);
            }

            internal void skipPadding()
            {
                if (Position < End) Position++;
            }
        }
    }
}
