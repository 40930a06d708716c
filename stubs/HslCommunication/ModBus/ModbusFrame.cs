// HslCommunication replacement: Modbus framing shared by clients and server (MBAP header, RTU CRC, RTU frame lengths).
using System.Buffers.Binary;

namespace HslCommunication.ModBus
{
    internal static class ModbusFrame
    {
        public static ushort Crc16(ReadOnlySpan<byte> data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        // station + PDU + CRC (low byte first)
        public static byte[] Rtu(byte station, byte[] pdu)
        {
            var f = new byte[pdu.Length + 3];
            f[0] = station;
            pdu.CopyTo(f, 1);
            BinaryPrimitives.WriteUInt16LittleEndian(f.AsSpan(f.Length - 2), Crc16(f.AsSpan(0, f.Length - 2)));
            return f;
        }

        // MBAP header (transaction, protocol 0, length, unit) + PDU
        public static byte[] Tcp(ushort transaction, byte station, byte[] pdu)
        {
            var f = new byte[pdu.Length + 7];
            BinaryPrimitives.WriteUInt16BigEndian(f, transaction);
            BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(4), (ushort)(pdu.Length + 1));
            f[6] = station;
            pdu.CopyTo(f, 7);
            return f;
        }

        // Reads one RTU frame with `read(n)` (n more bytes), a request when `request`, else a response; checks its CRC.
        public static byte[] ReadRtu(Func<int, byte[]> read, bool request)
        {
            var head = read(2);
            byte fc = head[1];
            byte[] rest;
            if (request) rest = fc == 15 || fc == 16 ? Join(read(5), r => read(r[4] + 2)) : read(6);
            else if ((fc & 0x80) != 0) rest = read(3);
            else rest = fc <= 4 ? Join(read(1), r => read(r[0] + 2)) : read(6);
            var f = head.Concat(rest).ToArray();
            if (Crc16(f.AsSpan(0, f.Length - 2)) != BinaryPrimitives.ReadUInt16LittleEndian(f.AsSpan(f.Length - 2)))
                throw new InvalidDataException("CRC check failed: " + BitConverter.ToString(f).Replace('-', ' '));
            return f;
        }

        private static byte[] Join(byte[] first, Func<byte[], byte[]> next) => first.Concat(next(first)).ToArray();

        public static byte[] ReadExact(Stream s, int n)
        {
            var b = new byte[n];
            s.ReadExactly(b, 0, n);
            return b;
        }
    }
}
