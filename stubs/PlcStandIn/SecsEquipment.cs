// Equipment stand-in, SECS/HSMS passive side: answers Select/Linktest, records each SxFy body it receives as a write to
// "SxFy" (printed "WRITE SxFy.0=HEX"), and answers a W-bit SxFy with SxF(y+1) whose body is the SECS-II item held in the
// table under "SxF(y+1).0" (hex; empty body when none).
using System.Buffers.Binary;
using System.Net.Sockets;

public static class SecsEquipment
{
    // Size of the encoded SECS-II item at `at` (a list with all its items).
    private static int ItemEnd(byte[] b, int at)
    {
        int n = b[at] & 3, length = 0;
        for (int i = 1; i <= n; i++) length = length << 8 | b[at + i];
        if (b[at] >> 2 != 0) return at + 1 + n + length;
        at += 1 + n;
        for (int i = 0; i < length; i++) at = ItemEnd(b, at);
        return at;
    }

    private static void Send(NetworkStream s, byte[] header, byte[] body)
    {
        var f = new byte[4 + 10 + body.Length];
        BinaryPrimitives.WriteUInt32BigEndian(f, (uint)(10 + body.Length));
        header.CopyTo(f, 4);
        body.CopyTo(f, 14);
        s.Write(f);
    }

    public static void Serve(NetworkStream s, PlcMemory memory)
    {
        while (true)
        {
            var length = new byte[4];
            s.ReadExactly(length);
            var m = new byte[BinaryPrimitives.ReadUInt32BigEndian(length)];
            s.ReadExactly(m);
            var header = m[..10];
            byte sType = header[5];
            if (sType == 9) return;
            if (sType == 1 || sType == 5)
            {
                header[2] = 0; header[3] = 0; header[5]++;
                Send(s, header, Array.Empty<byte>());
                continue;
            }
            int stream = header[2] & 0x7F, function = header[3];
            memory.Write($"S{stream}F{function}", 0, m[10..]);
            if (header[2] < 0x80) continue;
            var table = memory.Read($"S{stream}F{function + 1}", 0, 65536);
            header[2] = (byte)stream; header[3] = (byte)(function + 1);
            Send(s, header, table[0] == 0 ? Array.Empty<byte>() : table[..ItemEnd(table, 0)]);
        }
    }
}
