// PLC stand-in (not a device rebuild): `plcstandin <protocol> <port> [table.json]` answers one PLC protocol on a
// loopback TCP port from an in-memory table {"AREA.offset": "hex bytes", ...}; each write is printed as "WRITE AREA.offset=HEX".
// `plcstandin df1 <serial device> [table.json]` answers Allen-Bradley DF1 on a serial line (one end of a socat pty pair).
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

// Each protocol: (serve one connection, bytes per address unit of its table keys)
(Action<NetworkStream, PlcMemory> serve, int unit) protocol = args[0] switch
{
    "s7" => (S7Plc.Serve, 1),
    "ads" => (AdsPlc.Serve, 1),
    "fins" => (FinsPlc.Serve, 2),
    "mewtocol" => (MewtocolPlc.Serve, 2),
    "yokogawa" => (YokogawaPlc.Serve, 2),
    "memobus" => (MemobusPlc.Serve, 2),
    "cip" => (CipPlc.Serve, 1),
    "dnp3" => (Dnp3Outstation.Serve, 8),
    "secs" => (SecsEquipment.Serve, 1),
    "df1" => (null, 1),
    _ => throw new ArgumentException("Unknown protocol " + args[0])
};
var table = args.Length > 2 ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(args[2])) : new();
var memory = new PlcMemory(table, protocol.unit);
if (args[0] == "fins") FinsPlc.ServeUdp(int.Parse(args[1]), memory);
if (args[0] == "cip") CipPlc.ServeUdp(int.Parse(args[1]), memory);
if (args[0] == "df1") { Df1Plc.Serve(args[1], memory); return; }
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
listener.Start();
Console.WriteLine($"LISTENING {args[0]} {args[1]}");
while (true)
{
    var client = listener.AcceptTcpClient();
    _ = Task.Run(() =>
    {
        using (client)
            try { protocol.serve(client.GetStream(), memory); }
            catch (Exception ex) when (ex is IOException or EndOfStreamException) { }
    });
}

// The PLC's memory: one byte array per area, grown on demand; byte offsets inside, address units in keys and WRITE lines.
public class PlcMemory
{
    private readonly Dictionary<string, byte[]> areas = new();
    private readonly int unit;

    public PlcMemory(Dictionary<string, string> table, int unit)
    {
        this.unit = unit;
        foreach (var (key, hex) in table)
            Put(key[..key.LastIndexOf('.')], int.Parse(key[(key.LastIndexOf('.') + 1)..]) * unit, Convert.FromHexString(hex));
    }

    private void Put(string area, int offset, byte[] data)
    {
        var a = areas.GetValueOrDefault(area, Array.Empty<byte>());
        if (a.Length < offset + data.Length) Array.Resize(ref a, offset + data.Length);
        data.CopyTo(a, offset);
        areas[area] = a;
    }

    public int Size(string area) { lock (areas) return areas.GetValueOrDefault(area, Array.Empty<byte>()).Length; }

    public byte[] Read(string area, int offset, int count)
    {
        lock (areas)
        {
            var r = new byte[count];
            var a = areas.GetValueOrDefault(area, Array.Empty<byte>());
            if (offset < a.Length) Array.Copy(a, offset, r, 0, Math.Min(count, a.Length - offset));
            return r;
        }
    }

    public void Write(string area, int offset, byte[] data)
    {
        lock (areas)
        {
            Put(area, offset, data);
            Console.WriteLine($"WRITE {area}.{offset / unit}={Convert.ToHexString(data)}");
        }
    }
}
