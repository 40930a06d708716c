// Stand-in IEC 61850 IED (a device is not rebuilt): answers the IEC61850 stand-in client (stubs/IEC61850) in line-JSON on a
// loopback TCP port from its data model, the JSON file {"LD/LN.DO.DA[FC]": value, ...} the tester sets (report control
// blocks as "LD/LN.name[RP]" or "[BR]"). {"op":"read"} returns the file as it is now; {"op":"write"} changes an existing
// attribute in the file and prints "WRITE LD/LN.DO.DA[FC]=value".
// Usage: iec61850ied <port> <model.json>
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

var file = args[1];
var gate = new object();
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"IED listening on {listener.LocalEndpoint}");
while (true)
{
    var client = listener.AcceptTcpClient();
    _ = Task.Run(() =>
    {
        using (client)
            try
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    stream.Write(Encoding.UTF8.GetBytes(Answer(JsonNode.Parse(line)).ToJsonString() + "\n"));
            }
            catch (IOException) { }
    });
}

JsonNode Answer(JsonNode request)
{
    lock (gate)
    {
        var model = JsonNode.Parse(File.ReadAllText(file)).AsObject();
        if ((string)request["op"] == "read") return new JsonObject { ["values"] = model };
        var reference = (string)request["reference"];
        if (!model.ContainsKey(reference)) return new JsonObject { ["error"] = $"object-non-existent {reference}" };
        model[reference] = request["value"]?.DeepClone();
        File.WriteAllText(file, model.ToJsonString());
        Console.WriteLine($"WRITE {reference}={request["value"]?.ToJsonString()}");
        return new JsonObject();
    }
}
