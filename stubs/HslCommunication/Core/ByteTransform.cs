// HslCommunication replacement: turns a device's bytes into values and back. DataFormat names the byte order:
// ABCD big-endian, DCBA little-endian, BADC/CDAB the mixed register orders (2-byte values: BADC/DCBA are little-endian).
using System.Buffers.Binary;

namespace HslCommunication.Core
{
    public class ByteTransform
    {
        public DataFormat DataFormat { get; set; }
        public bool IsStringReverseByteWord { get; set; }

        public ByteTransform(DataFormat format) { DataFormat = format; }

        // Device bytes <-> big-endian value bytes (the same reordering both ways).
        public byte[] Order(byte[] b)
        {
            if (b.Length != 2) return RegisterOrder.Apply(b, DataFormat);
            return DataFormat == DataFormat.BADC || DataFormat == DataFormat.DCBA ? new[] { b[1], b[0] } : (byte[])b.Clone();
        }

        private T[] Trans<T>(byte[] buffer, int index, int length, int size, Func<byte[], T> read) =>
            Enumerable.Range(0, length).Select(i => read(Order(buffer[(index + i * size)..(index + i * size + size)]))).ToArray();

        public short[] TransInt16(byte[] buffer, int index, int length) => Trans(buffer, index, length, 2, b => BinaryPrimitives.ReadInt16BigEndian(b));
        public ushort[] TransUInt16(byte[] buffer, int index, int length) => Trans(buffer, index, length, 2, b => BinaryPrimitives.ReadUInt16BigEndian(b));
        public int[] TransInt32(byte[] buffer, int index, int length) => Trans(buffer, index, length, 4, b => BinaryPrimitives.ReadInt32BigEndian(b));
        public uint[] TransUInt32(byte[] buffer, int index, int length) => Trans(buffer, index, length, 4, b => BinaryPrimitives.ReadUInt32BigEndian(b));
        public long[] TransInt64(byte[] buffer, int index, int length) => Trans(buffer, index, length, 8, b => BinaryPrimitives.ReadInt64BigEndian(b));
        public ulong[] TransUInt64(byte[] buffer, int index, int length) => Trans(buffer, index, length, 8, b => BinaryPrimitives.ReadUInt64BigEndian(b));
        public float[] TransSingle(byte[] buffer, int index, int length) => Trans(buffer, index, length, 4, b => BinaryPrimitives.ReadSingleBigEndian(b));
        public double[] TransDouble(byte[] buffer, int index, int length) => Trans(buffer, index, length, 8, b => BinaryPrimitives.ReadDoubleBigEndian(b));

        // `length` bits from bit `index` on, numbered within each 16-bit word from its lowest bit.
        public bool[] TransBool(byte[] buffer, int index, int length) =>
            Enumerable.Range(index, length).Select(i => (BinaryPrimitives.ReadUInt16BigEndian(Order(buffer[(i / 16 * 2)..(i / 16 * 2 + 2)])) >> (i % 16) & 1) == 1).ToArray();
        public bool TransBool(byte[] buffer, int index) => TransBool(buffer, index, 1)[0];
    }
}
