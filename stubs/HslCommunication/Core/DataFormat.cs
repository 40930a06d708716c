// HslCommunication replacement: byte order of 4- and 8-byte values held in 16-bit registers.
namespace HslCommunication.Core
{
    // Letters name the bytes of a value from most to least significant, in the order they stand in the registers.
    public enum DataFormat { ABCD, BADC, CDAB, DCBA }

    internal static class RegisterOrder
    {
        // Turns big-endian value bytes into register bytes in the given order, and back (each order is its own inverse).
        public static byte[] Apply(byte[] b, DataFormat f)
        {
            var r = (byte[])b.Clone();
            if (r.Length < 4) return r;
            if (f == DataFormat.BADC || f == DataFormat.DCBA)
                for (int i = 0; i + 1 < r.Length; i += 2) (r[i], r[i + 1]) = (r[i + 1], r[i]);
            if (f == DataFormat.CDAB || f == DataFormat.DCBA)
                for (int i = 0, j = r.Length - 2; i < j; i += 2, j -= 2) { (r[i], r[j]) = (r[j], r[i]); (r[i + 1], r[j + 1]) = (r[j + 1], r[i + 1]); }
            return r;
        }
    }
}
