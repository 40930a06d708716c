// PLC stand-in, Yaskawa extended MEMOBUS over TCP (218 header): read/write holding registers (0x09/0x0B), read input
// registers (0x0A), random read/write (0x0D/0x0E), read coils/input relays (0x01/0x02), write a coil (0x05).
// Areas "MW" and "IW", register numbers in table keys ("MW.100": "2A00" = 42, little-endian words).
using System.Buffers.Binary;
using System.Net.Sockets;

public static class MemobusPlc
{
    private static int Word(byte[] d, int i) => BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(i));
    private static byte[] Words(params int[] v) => v.SelectMany(x => new[] { (byte)x, (byte)(x >> 8) }).ToArray();

    public static void Serve(NetworkStream s, PlcMemory memory)
    {
        while (true)
        {
            var head = new byte[12];
            s.ReadExactly(head);
            var body = new byte[Word(head, 6) - 12];
            s.ReadExactly(body);
            byte sfc = body[3];
            var d = body[6..];
            byte[] answer;
            switch (sfc)
            {
                case 0x09:
                case 0x0A:
                    answer = Words(Word(d, 2)).Concat(memory.Read(sfc == 0x09 ? "MW" : "IW", Word(d, 0) * 2, Word(d, 2) * 2)).ToArray();
                    break;
                case 0x0B:
                    memory.Write("MW", Word(d, 0) * 2, d[4..(4 + Word(d, 2) * 2)]);
                    answer = d[..4];
                    break;
                case 0x0D:
                    answer = Words(Word(d, 0)).Concat(Enumerable.Range(0, Word(d, 0)).SelectMany(i => memory.Read("MW", Word(d, 2 + i * 2) * 2, 2))).ToArray();
                    break;
                case 0x0E:
                    for (int i = 0; i < Word(d, 0); i++) memory.Write("MW", Word(d, 2 + i * 4) * 2, d[(4 + i * 4)..(6 + i * 4)]);
                    answer = d[..2];
                    break;
                case 0x01:
                case 0x02:
                    int first = Word(d, 0), count = Word(d, 2);
                    var bits = new byte[(count + 7) / 8];
                    for (int i = 0; i < count; i++)
                        if ((memory.Read(sfc == 0x01 ? "MW" : "IW", (first + i) / 8, 1)[0] >> ((first + i) % 8) & 1) == 1) bits[i / 8] |= (byte)(1 << (i % 8));
                    answer = Words(count).Concat(bits).ToArray();
                    break;
                case 0x05:
                    int coil = Word(d, 0);
                    var b = memory.Read("MW", coil / 16 * 2, 2);
                    if (d[2] != 0) b[coil % 16 / 8] |= (byte)(1 << (coil % 8)); else b[coil % 16 / 8] &= (byte)~(1 << (coil % 8));
                    memory.Write("MW", coil / 16 * 2, b);
                    answer = d[..4];
                    break;
                default:
                    body[3] |= 0x80;
                    answer = new byte[] { 1, 0 }; // exception 1: function not supported
                    break;
            }
            var r = new byte[18 + answer.Length];
            head.CopyTo(r, 0);
            r[0] = 0x19;
            BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(6), (ushort)r.Length);
            BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(12), (ushort)(4 + answer.Length));
            body.AsSpan(2, 4).CopyTo(r.AsSpan(14));
            answer.CopyTo(r, 18);
            s.Write(r);
        }
    }
}
