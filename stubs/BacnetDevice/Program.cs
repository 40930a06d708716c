// Stand-in BACnet/IP device as a program (devices are not rebuilt): `bacnetdevice <port> <deviceId> [table.json]` answers
// on 127.0.0.1:<port> from the table {"objectType.instance": value, ...} (the numbers of quaneno's CSV columns, e.g.
// "2.1" analog value 1): analog objects (types 0-2) hold a REAL, binary ones (3-5) an ENUMERATED, others an UNSIGNED.
// Each write is printed as "WRITE type.instance[priority]=value".
using System.IO.BACnet;
using System.Text.Json;
using BacnetDevice;

var device = new StandInDevice(uint.Parse(args[1]), int.Parse(args[0]));
var table = args.Length > 2 ? JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(args[2])) : new();
foreach (var (key, value) in table)
{
    var type = uint.Parse(key[..key.IndexOf('.')]);
    device.Set((BacnetObjectTypes)type, uint.Parse(key[(key.IndexOf('.') + 1)..]), type <= 2 ? (float)value
        : new BacnetValue(type <= 5 ? BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED : BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT, (uint)value));
}
Console.WriteLine($"LISTENING bacnet {device.Port} device {device.DeviceId}");
Thread.Sleep(Timeout.Infinite);
