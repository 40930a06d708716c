// PLC stand-in, Yokogawa FA-M3 personal computer link (binary) over TCP: answers bit read/write (01/02) and word
// read/write (11/12). Word devices D, B, F, R, W hold words high byte first (table keys "D.10" = word D10); bit devices
// X, Y, I, E, M, L hold one 16-bit slot per bit, 0 or 1 ("M.100": "0001" = M100 on); a word read of them packs 16 bits.
using System.Buffers.Binary;
using System.Net.Sockets;

public static class YokogawaPlc
{
    private static readonly Dictionary<int, string> Devices = new()
    {
        [0x18] = "X", [0x19] = "Y", [0x09] = "I", [0x05] = "E", [0x0D] = "M", [0x0C] = "L",
        [0x04] = "D", [0x02] = "B", [0x06] = "F", [0x12] = "R", [0x17] = "W"
    };

    private static bool Bit(PlcMemory m, string area, int n) => m.Read(area, n * 2, 2)[1] != 0;

    public static void Serve(NetworkStream s, PlcMemory memory)
    {
        while (true)
        {
            var head = new byte[4];
            s.ReadExactly(head);
            var p = new byte[BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(2))];
            s.ReadExactly(p);
            byte command = head[0], end = 0;
            string area = Devices.GetValueOrDefault(BinaryPrimitives.ReadUInt16BigEndian(p));
            bool bitDevice = BinaryPrimitives.ReadUInt16BigEndian(p) is 0x18 or 0x19 or 0x09 or 0x05 or 0x0D or 0x0C;
            int n = BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(2)), count = BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(6));
            var data = new List<byte>();
            if (area == null) end = 0x03;                                   // device not found
            else if (command == 0x01 && bitDevice) data.AddRange(Enumerable.Range(n, count).Select(i => (byte)(Bit(memory, area, i) ? 1 : 0)));
            else if (command == 0x02 && bitDevice) for (int i = 0; i < count; i++) memory.Write(area, (n + i) * 2, new byte[] { 0, p[8 + i] });
            else if (command == 0x11 && bitDevice)
                for (int w = 0; w < count; w++)
                {
                    int v = Enumerable.Range(0, 16).Sum(b => Bit(memory, area, n + w * 16 + b) ? 1 << b : 0);
                    data.AddRange(new[] { (byte)(v >> 8), (byte)v });
                }
            else if (command == 0x11) data.AddRange(memory.Read(area, n * 2, count * 2));
            else if (command == 0x12) memory.Write(area, n * 2, p[8..(8 + count * 2)]);
            else end = 0x06;                                                // command not supported
            var r = new byte[4 + data.Count];
            (r[0], r[1]) = ((byte)(command | 0x80), end);
            BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(2), (ushort)data.Count);
            data.CopyTo(r, 4);
            s.Write(r);
        }
    }
}
