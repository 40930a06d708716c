// Stand-in IEC 60870-5-104 outstation (a device is not rebuilt): answers from an in-memory table that the tester sets in a
// CSV file (rows "type,ca,ioa,value", e.g. M_ME_NC_1,1,200,21.5). Answers STARTDT/STOPDT/TESTFR, general interrogation
// (time-tagged rows as their untimed type, COT 20), sends a changed row spontaneously (COT 3) when the file changes,
// confirms commands (ACT_CON, ACT_TERM after execute) and prints each command on stdout.
// Usage: iec104outstation <port> <table.csv>
using System.Globalization;
using System.Net;
using System.Net.Sockets;

var types = new Dictionary<string, byte>
{
    ["M_SP_NA_1"] = 1, ["M_DP_NA_1"] = 3, ["M_ST_NA_1"] = 5, ["M_ME_NA_1"] = 9, ["M_ME_NB_1"] = 11, ["M_ME_NC_1"] = 13, ["M_IT_NA_1"] = 15,
    ["M_SP_TB_1"] = 30, ["M_DP_TB_1"] = 31, ["M_ST_TB_1"] = 32, ["M_ME_TD_1"] = 34, ["M_ME_TE_1"] = 35, ["M_ME_TF_1"] = 36, ["M_IT_TB_1"] = 37,
    ["C_SC_NA_1"] = 45, ["C_DC_NA_1"] = 46, ["C_SE_NA_1"] = 48, ["C_SE_NB_1"] = 49, ["C_SE_NC_1"] = 50, ["C_IC_NA_1"] = 100
};
var untimed = new Dictionary<byte, byte> { [30] = 1, [31] = 3, [32] = 5, [34] = 9, [35] = 11, [36] = 13, [37] = 15 };
var table = new Dictionary<string, string[]>();   // "type,ca,ioa" -> row
var clients = new List<Outstation>();
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"Outstation listening on {listener.LocalEndpoint}");

// ASDU with 2-octet COT (OA 0), 2-octet CA and 3-octet IOA
byte[] Asdu(byte type, int cot, int ca, int ioa, byte[] element) =>
    [type, 1, (byte)cot, 0, (byte)ca, (byte)(ca >> 8), (byte)ioa, (byte)(ioa >> 8), (byte)(ioa >> 16), .. element];

byte[] Point(string[] row, int cot)
{
    byte type = types[row[0]];
    if (cot == 20)
        type = untimed.GetValueOrDefault(type, type);
    double v = double.Parse(row[3], CultureInfo.InvariantCulture);
    byte[] e = type switch
    {
        1 or 30 => [(byte)(v != 0 ? 1 : 0)],
        3 or 31 => [(byte)v],
        5 or 32 => [(byte)((int)v & 0x7f), 0],
        9 or 34 => [.. BitConverter.GetBytes((short)Math.Clamp(Math.Round(v * 32768), short.MinValue, short.MaxValue)), 0],
        11 or 35 => [.. BitConverter.GetBytes((short)v), 0],
        13 or 36 => [.. BitConverter.GetBytes((float)v), 0],
        _ => [.. BitConverter.GetBytes((int)v), 0]
    };
    if (type >= 30)
    {
        DateTime t = DateTime.UtcNow;
        int ms = t.Second * 1000 + t.Millisecond;
        e = [.. e, (byte)ms, (byte)(ms >> 8), (byte)t.Minute, (byte)t.Hour, (byte)(t.Day | ((int)t.DayOfWeek + 6) % 7 + 1 << 5), (byte)t.Month, (byte)(t.Year - 2000)];
    }
    return Asdu(type, cot, int.Parse(row[1]), int.Parse(row[2]), e);
}

void Received(Outstation o, byte[] asdu)
{
    byte type = asdu[0];
    int ca = asdu[4] | asdu[5] << 8, ioa = asdu[6] | asdu[7] << 8 | asdu[8] << 16;
    byte[] Reply(int cot) { byte[] r = (byte[])asdu.Clone(); r[2] = (byte)cot; return r; }
    if (type == 100)
    {
        o.SendI(Reply(7));
        lock (table)
            foreach (var row in table.Values.Where(r => ca == 0xFFFF || int.Parse(r[1]) == ca))
                o.SendI(Point(row, 20));
        o.SendI(Reply(10));
    }
    else if (type is 45 or 46 or 48 or 49 or 50)
    {
        string value = type switch
        {
            45 => (asdu[9] & 1).ToString(),
            46 => (asdu[9] & 3).ToString(),
            48 => (BitConverter.ToInt16(asdu, 9) / 32768.0).ToString(CultureInfo.InvariantCulture),
            49 => BitConverter.ToInt16(asdu, 9).ToString(),
            _ => BitConverter.ToSingle(asdu, 9).ToString(CultureInfo.InvariantCulture)
        };
        bool select = (asdu[type <= 46 ? 9 : type == 50 ? 13 : 11] & 0x80) != 0;
        Console.WriteLine($"COMMAND {types.First(x => x.Value == type).Key} ca={ca} ioa={ioa} {(select ? "select" : "execute")} value={value}");
        o.SendI(Reply(7));
        if (!select)
            o.SendI(Reply(10));
    }
    else
        o.SendI(Reply(44 | 0x40));   // unknown type, negative
}

new Thread(() =>
{
    while (true)
    {
        var o = new Outstation(listener.AcceptSocket(), Received);
        lock (clients)
            clients.Add(o);
        new Thread(o.Run) { IsBackground = true }.Start();
    }
}) { IsBackground = true }.Start();

string text = null;
while (true)
{
    string now = File.Exists(args[1]) ? File.ReadAllText(args[1]) : "";
    if (now != text)
    {
        text = now;
        foreach (string line in now.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
        {
            string[] row = line.Split(',');
            if (!types.ContainsKey(row[0]))
                continue;
            string key = string.Join(",", row.Take(3));
            bool changed;
            lock (table)
            {
                changed = !table.TryGetValue(key, out var old) || old[3] != row[3];
                table[key] = row;
            }
            if (changed)
                lock (clients)
                    foreach (var o in clients.Where(c => c.Active))
                        o.SendI(Point(row, 3));
        }
    }
    Thread.Sleep(200);
}

class Outstation(Socket socket, Action<Outstation, byte[]> received)
{
    private int sendCount, receiveCount;
    public bool Active { get; private set; }

    public void SendI(byte[] asdu)
    {
        lock (this)
        {
            try { socket.Send([0x68, (byte)(asdu.Length + 4), (byte)(sendCount << 1), (byte)(sendCount >> 7), (byte)(receiveCount << 1), (byte)(receiveCount >> 7), .. asdu]); }
            catch { Active = false; }
            sendCount = (sendCount + 1) % 32768;
        }
    }

    private void SendU(byte function)
    {
        lock (this)
            socket.Send([0x68, 4, function, 0, 0, 0]);
    }

    public void Run()
    {
        byte[] f = new byte[256];
        try
        {
            while (Read(f, 0, 2) && Read(f, 2, f[1]))
            {
                if ((f[2] & 1) == 0)
                {
                    receiveCount = (((f[2] | f[3] << 8) >> 1) + 1) % 32768;
                    received(this, f[6..(f[1] + 2)]);
                }
                else if (f[2] == 0x07) { Active = true; SendU(0x0B); }
                else if (f[2] == 0x13) { Active = false; SendU(0x23); }
                else if (f[2] == 0x43) SendU(0x83);
            }
        }
        catch { }
        Active = false;
        socket.Close();
    }

    private bool Read(byte[] b, int offset, int count)
    {
        for (int n; count > 0; offset += n, count -= n)
            if ((n = socket.Receive(b, offset, count, SocketFlags.None)) == 0)
                return false;
        return true;
    }
}
