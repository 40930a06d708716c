// Replacement for lib60870's value types (CP56Time2a time tag, scaled value, binary counter reading) as dxiec104 calls them.
namespace lib60870
{
    public class CP56Time2a
    {
        private readonly byte[] b;

        internal CP56Time2a(byte[] msg, int pos) { b = msg[pos..(pos + 7)]; }

        // CP56Time2a carries ms, min, hour, day, month, year (2000 + 0..99); read as UTC
        public DateTime GetDateTime()
        {
            return new DateTime(2000 + (b[6] & 0x7f), b[5] & 0x0f, b[4] & 0x1f, b[3] & 0x1f, b[2] & 0x3f, 0, DateTimeKind.Utc)
                .AddMilliseconds(b[0] | b[1] << 8);
        }
    }

    public class ScaledValue
    {
        public short ShortValue { get; set; }

        public ScaledValue(short value) { ShortValue = value; }
    }

    public class BinaryCounterReading
    {
        public int Value { get; set; }
    }
}
