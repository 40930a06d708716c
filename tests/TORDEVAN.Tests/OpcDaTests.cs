using System.Globalization;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

// dxopcdacli (030) against the stand-in DA server (stubs/TitaniumAS.Opc.Client): its items are the JSON file the URL names.
public class OpcDaTests
{
    // A value the module published (not the tester's own tag write)
    [Fact]
    public void ItemsArePolledIntoScaledTagsAndTagWritesReachTheItems()
    {
        using var broker = new Broker();
        using var listener = new Listener(broker.Port, "xda.json://#");
        var dir = TempDir.Create();
        var items = Path.Combine(dir, "items.json");
        File.WriteAllText(items, """{ "Random.Int4": 21, "Random.Real8": 2.5, "Write.Int": 0 }""");
        File.WriteAllText(Path.Combine(dir, "dxopcdacli.json"), $$"""
            { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ], "id": "da", "update": [ "1000" ],
              "task": [ { "enable": true, "id": "srv1", "url": "opcda://localhost{{items}}", "trigger": [ "300" ], "data": [ { "$csv": "dxopcdacli.csv" } ] } ] }
            """);
        File.WriteAllText(Path.Combine(dir, "dxopcdacli.csv"),
            "disable,name,description,address,type,length,default,scale\n,i4,,Random.Int4,int32,,,2\n,r8,,Random.Real8,double,,,1\n,w,,Write.Int,int32,,,2\n");
        using var module = new ModuleProcess("dxopcdacli", $"-s=c -c={dir}/dxopcdacli.json");

        Assert.True(listener.Seen("da.srv1.i4", "42", true), module.Output);
        Assert.True(listener.Seen("da.srv1.r8", "2.5", true), module.Output);
        File.WriteAllText(items, """{ "Random.Int4": 30, "Random.Real8": 2.5, "Write.Int": 0 }""");
        Assert.True(listener.Seen("da.srv1.i4", "60", true), module.Output);

        listener.Publish("xda.json://DEM0/DEM0/da.srv1.w", $"{{\"da.srv1.w\":[[{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 1000},84]]}}").Wait();
        // the value is unscaled into the item; the next poll reads it back scaled
        Assert.True(listener.Seen("da.srv1.w", "84", true), module.Output);
        Assert.Equal(42, (int)JObject.Parse(File.ReadAllText(items))["Write.Int"]);
    }
}
