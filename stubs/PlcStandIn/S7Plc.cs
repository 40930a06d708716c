// PLC stand-in, Siemens S7 over ISO-on-TCP: accepts the COTP connection and PDU negotiation, answers read/write var
// jobs (bit and byte items) from the memory areas I, Q, M and DB<n> (table keys "DB1.10", "M.0", byte offsets).
using System.Buffers.Binary;
using System.Net.Sockets;

public static class S7Plc
{
    private static byte[] ReadExact(NetworkStream s, int n)
    {
        var b = new byte[n];
        s.ReadExactly(b);
        return b;
    }

    private static void Reply(NetworkStream s, byte[] payload)
    {
        var f = new byte[4 + payload.Length];
        f[0] = 3;
        BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(2), (ushort)f.Length);
        payload.CopyTo(f, 4);
        s.Write(f);
    }

    private static string Area(byte code, int db) => code switch { 0x81 => "I", 0x82 => "Q", 0x83 => "M", 0x84 => "DB" + db, _ => "?" + code };

    public static void Serve(NetworkStream s, PlcMemory memory)
    {
        while (true)
        {
            var head = ReadExact(s, 4);
            var p = ReadExact(s, BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(2)) - 4);
            if (p[1] == 0xE0)
            {
                var cc = (byte[])p.Clone();
                cc[1] = 0xD0;
                Reply(s, cc);
                continue;
            }
            var job = p[3..];
            int pl = BinaryPrimitives.ReadUInt16BigEndian(job.AsSpan(6));
            var param = job[10..(10 + pl)];
            var data = job[(10 + pl)..];
            var items = new List<byte>();
            if (param[0] == 4 || param[0] == 5)
            {
                for (int i = 0, d = 0; i < param[1]; i++)
                {
                    var it = param[(2 + i * 12)..(14 + i * 12)];
                    int count = it[4] << 8 | it[5], db = it[6] << 8 | it[7], addr = it[9] << 16 | it[10] << 8 | it[11];
                    string area = Area(it[8], db);
                    bool bit = it[3] == 1;
                    if (param[0] == 4)
                    {
                        var v = memory.Read(area, addr / 8, count);
                        if (bit) v = new[] { (byte)(v[0] >> (addr % 8) & 1) };
                        items.AddRange(new byte[] { 0xFF, (byte)(bit ? 3 : 4), (byte)((bit ? 1 : count * 8) >> 8), (byte)(bit ? 1 : count * 8) });
                        items.AddRange(v);
                        if (v.Length % 2 == 1 && i < param[1] - 1) items.Add(0);
                    }
                    else
                    {
                        var v = data[(d + 4)..(d + 4 + count)];
                        d += 4 + count + (count % 2);
                        if (bit)
                        {
                            var b = memory.Read(area, addr / 8, 1)[0];
                            v = new[] { (byte)(v[0] != 0 ? b | 1 << (addr % 8) : b & ~(1 << (addr % 8))) };
                        }
                        memory.Write(area, addr / 8, v);
                        items.Add(0xFF);
                    }
                }
                param = param[..2];
            }
            var ack = new byte[12 + param.Length + items.Count];
            ack[0] = 0x32; ack[1] = 3;
            job.AsSpan(4, 2).CopyTo(ack.AsSpan(4));
            BinaryPrimitives.WriteUInt16BigEndian(ack.AsSpan(6), (ushort)param.Length);
            BinaryPrimitives.WriteUInt16BigEndian(ack.AsSpan(8), (ushort)items.Count);
            param.CopyTo(ack, 12);
            items.CopyTo(ack, 12 + param.Length);
            Reply(s, new byte[] { 2, 0xF0, 0x80 }.Concat(ack).ToArray());
        }
    }
}
