using System.Globalization;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

// dxethercat (001) against the stand-in bus (stubs/EtherCAT.NET): the task's interface is a JSON file of slaves and their CoE objects;
// two tasks on it, each with its own root slave and master (a disposed master refuses use).
public class EtherCatTests
{
    [Fact]
    public void RootSlaveObjectsBecomeTagsAndTagWritesAreSdoWrites()
    {
        using var broker = new Broker();
        using var listener = new Listener(broker.Port, "xda.json://#");
        var dir = TempDir.Create();
        var bus = Path.Combine(dir, "bus.json");
        string Hex(byte[] b) => Convert.ToHexString(b);
        File.WriteAllText(bus, $$"""
            [ { "name": "EK1100", "sdo": { "0x6000:1": "{{Hex(BitConverter.GetBytes(99.0))}}", "0x6010:2": "{{Hex(BitConverter.GetBytes(-2))}}" } },
              { "name": "EL3202", "sdo": { "0x6000:1": "{{Hex(BitConverter.GetBytes(21.5))}}", "0x6010:2": "{{Hex(BitConverter.GetBytes(-7))}}", "0x8000:1": "0500" } } ]
            """);
        File.WriteAllText(Path.Combine(dir, "dxethercat.json"), $$"""
            { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ], "id": "ec", "update": [ "1000" ],
              "task": [ { "enable": true, "id": "dev1", "url": "{{bus}}", "root": "EL3202", "trigger": 300, "data": [ { "$csv": "dxethercat.csv" } ] },
                        { "enable": true, "id": "dev2", "url": "{{bus}}", "root": "EK1100", "trigger": 300, "data": [ { "$csv": "dev2.csv" } ] } ] }
            """);
        File.WriteAllText(Path.Combine(dir, "dxethercat.csv"), "name,desc,address,subIndex,type\ntemp,,0x6000,1,double\nraw,,0x6010,2,int32\nset,,0x8000,1,uint16\n");
        // an object the slave lacks fails its own read only
        File.WriteAllText(Path.Combine(dir, "dev2.csv"), "name,desc,address,subIndex,type\nnone,,0x7777,1,int32\nraw,,0x6010,2,int32\n");
        using var module = new ModuleProcess("dxethercat", $"-s=c -c={dir}/dxethercat.json");

        // objects of the slave named by "root" (the second on the bus), decoded per CSV type
        Assert.True(listener.Seen("ec.dev1.temp", "21.5", true), module.Output);
        Assert.True(listener.Seen("ec.dev1.raw", "-7", true), module.Output);
        Assert.True(listener.Seen("ec.dev1.set", "5", true), module.Output);
        Assert.True(listener.Seen("ec.dev2.raw", "-2", true), module.Output);

        listener.Publish("xda.json://DEM0/DEM0/ec.dev1.set", $"{{\"ec.dev1.set\":[[{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 1000},513]]}}").Wait();
        Assert.True(listener.Seen("ec.dev1.set", "513", true), module.Output);
        Assert.Equal("0102", (string)JArray.Parse(File.ReadAllText(bus))[1]["sdo"]["0x8000:1"]);
    }
}
