// PLC stand-in, Omron FINS over FINS/TCP (node address handshake, then framed commands) and FINS/UDP (bare frames on
// the same port): answers memory area read (01 01) and write (01 02) on D, C (CIO), W, H, A, T, words high byte first
// (table keys "D.100" = word D100), bits as bits of those words.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

public static class FinsPlc
{
    private static string Area(byte code) => code switch
    {
        0x82 or 0x02 => "D", 0xB0 or 0x30 => "C", 0xB1 or 0x31 => "W", 0xB2 or 0x32 => "H", 0xB3 or 0x33 => "A", 0x89 => "T", _ => null
    };

    // The response frame to one FINS command frame.
    private static byte[] Answer(byte[] f, PlcMemory memory)
    {
        string area = Area(f[12]);
        bool bits = f[12] < 0x80;
        int word = BinaryPrimitives.ReadUInt16BigEndian(f.AsSpan(13)), bit = f[15], count = BinaryPrimitives.ReadUInt16BigEndian(f.AsSpan(16));
        var data = new List<byte>();
        ushort end = 0;
        if (f[10] != 1 || f[11] is not (1 or 2)) end = 0x0401;          // command not supported
        else if (area == null) end = 0x1101;                          // area not found
        else if (f[11] == 1 && !bits) data.AddRange(memory.Read(area, word * 2, count * 2));
        else if (f[11] == 2 && !bits) memory.Write(area, word * 2, f[18..(18 + count * 2)]);
        else
            for (int i = 0; i < count; i++)
            {
                int w = word + (bit + i) / 16, b = (bit + i) % 16;
                var v = BinaryPrimitives.ReadUInt16BigEndian(memory.Read(area, w * 2, 2));
                if (f[11] == 1) { data.Add((byte)(v >> b & 1)); continue; }
                v = (ushort)(f[18 + i] != 0 ? v | 1 << b : v & ~(1 << b));
                memory.Write(area, w * 2, new[] { (byte)(v >> 8), (byte)v });
            }
        var r = new byte[14 + data.Count];
        (r[0], r[1], r[2]) = (0xC0, 0, 2);
        f.AsSpan(7, 3).CopyTo(r.AsSpan(3));   // destination = the command's source
        f.AsSpan(4, 3).CopyTo(r.AsSpan(6));   // source = the command's destination
        (r[9], r[10], r[11]) = (f[9], f[10], f[11]);
        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(12), end);
        data.CopyTo(r, 14);
        return r;
    }

    private static byte[] Frame(int command, byte[] body)
    {
        var h = new byte[16 + body.Length];
        Encoding.ASCII.GetBytes("FINS").CopyTo(h, 0);
        BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(4), 8 + body.Length);
        BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(8), command);
        body.CopyTo(h, 16);
        return h;
    }

    public static void Serve(NetworkStream s, PlcMemory memory)
    {
        while (true)
        {
            var head = new byte[8];
            s.ReadExactly(head);
            var rest = new byte[BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(4))];
            s.ReadExactly(rest);
            int command = BinaryPrimitives.ReadInt32BigEndian(rest);
            // handshake: the client's node (0 = assign one), then this PLC's node 1
            if (command == 0) s.Write(Frame(1, new byte[] { 0, 0, 0, rest[11] == 0 ? (byte)2 : rest[11], 0, 0, 0, 1 }));
            else s.Write(Frame(2, Answer(rest[8..], memory)));
        }
    }

    public static void ServeUdp(int port, PlcMemory memory)
    {
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var r = await udp.ReceiveAsync();
                await udp.SendAsync(Answer(r.Buffer, memory), r.RemoteEndPoint);
            }
        });
    }
}
