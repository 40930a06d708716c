// PLC stand-in, Panasonic Mewtocol over TCP: answers RD/WD (data registers D), RCC/WCC (relay words X, Y, R, L),
// RCS/WCS (single contacts) with BCC-checked ASCII frames; words low byte first (table keys "D.100" = word D100).
using System.Net.Sockets;
using System.Text;

public static class MewtocolPlc
{
    private static string Bcc(string s) => s.Aggregate(0, (x, c) => x ^ c).ToString("X2");

    // The answer's text after "%{station}" for one command text after "#".
    private static string Answer(string c, PlcMemory memory)
    {
        string cmd = c[..3];
        if (cmd is "RDD" or "WDD" or "RCC" or "WCC")
        {
            bool data = c[2] == 'D';
            string area = data ? "D" : c[3..4];
            int at = data ? 3 : 4, digits = data ? 5 : 4;
            int start = int.Parse(c.Substring(at, digits)), end = int.Parse(c.Substring(at + digits, digits));
            if (cmd[0] == 'R') return $"$R{cmd[1]}{Convert.ToHexString(memory.Read(area, start * 2, (end - start + 1) * 2))}";
            memory.Write(area, start * 2, Convert.FromHexString(c[(at + 2 * digits)..]));
            return $"$W{cmd[1]}";
        }
        if (cmd is "RCS" or "WCS")
        {
            string area = c[3..4];
            int word = int.Parse(c.Substring(4, 3)), bit = Convert.ToInt32(c.Substring(7, 1), 16);
            var w = memory.Read(area, word * 2, 2);
            int v = w[0] | w[1] << 8;
            if (cmd == "RCS") return $"$RC{v >> bit & 1}";
            v = c[8] == '1' ? v | 1 << bit : v & ~(1 << bit);
            memory.Write(area, word * 2, new[] { (byte)v, (byte)(v >> 8) });
            return "$WC";
        }
        return "!41"; // format error
    }

    public static void Serve(NetworkStream s, PlcMemory memory)
    {
        var line = new StringBuilder();
        while (true)
        {
            int b = s.ReadByte();
            if (b < 0) return;
            if (b != '\r') { line.Append((char)b); continue; }
            string f = line.ToString();
            line.Clear();
            string reply = f.Length < 7 || f[0] != '%' || f[3] != '#' ? "!40"  // BCC / format error
                : f[^2..] != "**" && f[^2..] != Bcc(f[..^2]) ? "!40" : Answer(f[4..^2], memory);
            reply = f.Substring(0, 3) + reply;
            s.Write(Encoding.ASCII.GetBytes(reply + Bcc(reply) + "\r"));
        }
    }
}
