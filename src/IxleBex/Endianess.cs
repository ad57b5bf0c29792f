namespace IxleBex
{
    /// <summary>
    /// Little-endian (LSB first) access to integers inside a byte buffer, as the protocol sends them.
    /// </summary>
    static class Endianess
    {
        public static ushort GetUInt16(byte[] buffer, int offset)
            => (ushort)(buffer[offset] | (buffer[offset + 1] << 8));

        public static uint GetUInt32(byte[] buffer, int offset)
            => (uint)(buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24));

        public static void PutUInt16(byte[] buffer, int offset, ushort value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
        }

        public static void PutUInt32(byte[] buffer, int offset, uint value)
        {
            PutUInt16(buffer, offset, (ushort)value);
            PutUInt16(buffer, offset + 2, (ushort)(value >> 16));
        }
    }

    /// <summary>
    /// An error of this program, carrying the message shown to the user.
    /// </summary>
    class GenericExc : System.Exception
    {
        public GenericExc(string message) : base(message) { }
    }
}
