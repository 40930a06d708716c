// DNP3 outstation stand-in (not a device rebuild) for the dnp3 stand-in master (stubs/dnp3): JSON lines, not DNP3 frames.
// Table keys "AI.0", "AO.1", "BI.2", "BO.3", "DBBI.4": 8 bytes per point (AI/AO: double, BI/BO: 00/01, DBBI: 0..3).
// A class read answers every point; an attribute write (group 0) is kept as area G0 at its variation ("WRITE G0.245=HEX");
// a direct operate sets BO.<n> (CROB: 01 on LatchOn, else 00) or AO.<n> (the double) ("WRITE BO.3=HEX").
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

static class Dnp3Outstation
{
    public static void Serve(NetworkStream stream, PlcMemory memory)
    {
        var reader = new StreamReader(stream);
        for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
        {
            var request = JsonDocument.Parse(line).RootElement;
            var headers = request.GetProperty("headers").EnumerateArray().ToList();
            object reply = new { points = Array.Empty<object>() };
            if (request.GetProperty("fc").GetString() == "Read" && headers.Any(h => h.GetProperty("g").GetInt32() == 60))
                reply = new
                {
                    points = new[] { "AI", "AO", "BI", "BO", "DBBI" }.SelectMany(t => Enumerable.Range(0, (memory.Size(t) + 7) / 8).Select(i =>
                    {
                        var b = memory.Read(t, i * 8, 8);
                        return new { t, i, v = t[0] == 'A' ? (object)BitConverter.ToDouble(b) : t == "DBBI" ? b[0] : b[0] != 0 };
                    })).ToArray()
                };
            else if (request.GetProperty("fc").GetString() == "Write")
                foreach (var h in headers.Where(h => h.GetProperty("g").GetInt32() == 0))
                    memory.Write("G0", h.GetProperty("v").GetInt32() * 8, Encoding.UTF8.GetBytes(h.GetProperty("value").GetString() ?? ""));
            else if (request.GetProperty("fc").GetString() == "DirectOperate")
                foreach (var h in headers)
                    memory.Write(h.GetProperty("g").GetInt32() == 12 ? "BO" : "AO", h.GetProperty("index").GetInt32() * 8, h.GetProperty("g").GetInt32() == 12
                        ? BitConverter.GetBytes(h.GetProperty("value").GetString() == "LatchOn" ? 1L : 0L)
                        : BitConverter.GetBytes(double.Parse(h.GetProperty("value").GetString()!, CultureInfo.InvariantCulture)));
            stream.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply) + "\n"));
        }
    }
}
