using System;

namespace Holo.Source.GameConnectionSystem
{
    /*
     * Exception thrown while parsing a packet, containing an explicit
     * reason.
     */
    public class malformedPacketException : Exception
    {
        public malformedPacketException(string message)
            : base(message)
        {
        }
    }

    /*
     * Parsing functionality for packets sent *from* a client: a
     * two-character header followed by the content.
     */
    public class clientPacketReader
    {
        // Immutable state: the packet being parsed.
        private readonly string _packet;

        // Position of the next character to parse.
        private int _position;

        // Initialize to the start of the content, after the header.
        public clientPacketReader(string packet)
        {

            // Every packet needs the two header characters; content parsing starts at index 2.
            if (packet == null || packet.Length < 2)
            {
                throw new malformedPacketException("Packet without header");
            }
            _packet = packet;
            _position = 2;
        }

        // Getters.

        // How many characters are remaining?
        public int Remaining
        {
            get { return _packet.Length - _position; }
        }

        // Parse an integer in the VL64 encoding.
        public int readVL64()
        {

            if (_position >= _packet.Length)
            {
                throw new malformedPacketException("Number past the end of the packet");
            }
            int first = _packet[_position] - 0x40;
            if (first < 0 || first > 0x3f)
            {
                throw new malformedPacketException("Invalid number");
            }
            // Bits 3-5 of the first character give the total encoded length in characters,
            // including this one; only 1 to 6 is accepted, and all of it must fit in the packet.
            int length = (first >> 3) & 7;
            if (length < 1 || length > 6 || (_position + length) > _packet.Length)
            {
                throw new malformedPacketException("Invalid number length");
            }
            // The first character carries only the two lowest value bits; each following character
            // adds six more above them. Example: "Q" is 0x51-0x40=17, length 2, low bits 1, then
            // "A" adds 1<<2, giving 5.
            long ret = first & 3;
            int shift = 2;
            for (int i = 1; i < length; i++)
            {
                int value = _packet[_position + i] - 0x40;
                if (value < 0 || value > 0x3f)
                {
                    throw new malformedPacketException("Invalid number");
                }
                ret |= (long)value << shift;
                shift += 6;
            }
            // Bit 2 of the first character is the sign; the magnitude is built first, then
            // negated.
            if ((first & 0x4) != 0)
            {
                ret = -ret;
            }
            // Six characters can hold up to 32 bits of magnitude, so the long result may not fit
            // an int and is rejected here.
            if (ret > Int32.MaxValue || ret < Int32.MinValue)
            {
                throw new malformedPacketException("Number out of range");
            }
            // The position only advances once the whole number is valid, so a failed read leaves
            // the reader where it was.
            _position += length;
            return (int)ret;
        }

        // Parse a boolean encoded as an integer.
        public Boolean readBool()
        {

            return (this.readVL64() != 0);
        }

        // Parse a string.
        public String readString()
        {

            if ((_position + 2) > _packet.Length)
            {
                throw new malformedPacketException("Missing string length");
            }
            int high = _packet[_position] - 0x40;
            int low = _packet[_position + 1] - 0x40;
            if ((high < 0 || high > 0x3f) ||
                (low < 0 || low > 0x3f))
            {
                throw new malformedPacketException("Invalid string length");
            }
            // The length is two base-64 digits, high first, so at most 63*64+63 = 4095 characters.
            // Example: "AB" is 1*64+2 = 66.
            int length = high * 0x40 + low;
            if ((_position + 2 + length) > _packet.Length)
            {
                throw new malformedPacketException("String longer than the packet");
            }
            String ret = _packet.Substring(_position + 2, length);
            _position += 2 + length;
            return ret;
        }

        // Parse a string with a maximum length.
        public String readString(int maxLength)
        {

            String ret = this.readString();
            // The limit is checked after the string has been consumed, so the position has already
            // moved past it when this throws.
            if (ret.Length > maxLength)
            {
                throw new malformedPacketException("String longer than "
                                            + maxLength + " characters");
            }
            return ret;
        }

        // Skip a number of characters.
        public void skip(int count)
        {

            if (count < 0 || (_position + count) > _packet.Length)
            {
                throw new malformedPacketException("Can't skip past the end of the " +
                                            "packet");
            }
            _position += count;
        }

        // Parse the rest of the packet as a string.
        public String readRest()
        {

            String ret = _packet.Substring(_position);
            _position = _packet.Length;
            return ret;
        }
    }
}
