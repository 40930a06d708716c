using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

public class ScriptTests
{
    private static string WriteConfig(string dir, int brokerPort, string role, string csv)
    {
        var config = Path.Combine(dir, "dxscript.json");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{brokerPort}}", "project": "DEM0" } ],
              "id": "my", "meta": { "name": "dxscript" }, "update": [ "300" ],
              "task": [ { "enable": true, "id": "logic", "url": "js", "trigger": [ "300" ], "role": "{{role}}", "data": [ { "$csv": "dxscript.csv" } ] } ] }
            """);
        File.WriteAllText(Path.Combine(dir, "dxscript.csv"), "disable,name,trigger,role,expression,description\n" + csv);
        return config;
    }

    // The value of a tag in an onchange message of dxscript to the destination, when it equals the expected value.
    private static (string topic, string payload)? WaitForTag(Listener listener, string dst, string tag, double value) =>
        listener.WaitFor(m => m.topic.StartsWith("xda.json://DEM0.dxscript.my$") && m.topic.EndsWith($"/{dst}/onchange")
            && JObject.Parse(m.payload)[tag]?[0][1].Value<double>() == value);

    [Fact]
    public void ScriptsComputeTagsFromAnInputTag()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        Directory.CreateDirectory(Path.Combine(dir, "js"));
        File.WriteAllText(Path.Combine(dir, "js", "calc.js"), "tag.set(\"plus1\", tag.get(\"in\") + 1);");
        var config = WriteConfig(dir, broker.Port, "", "false,out,300,,$in * 2,\nfalse,calc.js,300,,,\nfalse,dbl,${in},,$in * 2,\n");
        using var listener = new Listener(broker.Port, "xda.json://#");
        var run = DxService.Run("dxscript", "i", config);
        for (int i = 0; i < 150 && !DxService.Log(run).Contains("Connected to server"); i++) Thread.Sleep(100);
        Thread.Sleep(500);

        listener.Publish("xda.json://DEM0/DEM0/in", $$"""{"in":[[{{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}},21]]}""").Wait();

        var outMsg = WaitForTag(listener, "DEM0", "out", 42);
        var plus1 = WaitForTag(listener, "DEM0", "plus1", 22);
        // the ${in} trigger of the first write of in runs on the stored new value
        var dbl = listener.WaitFor(m => m.topic.StartsWith("xda.json://DEM0.dxscript.my$") && m.payload.Contains("\"dbl\""));
        DxService.Run("dxscript", "u", config, run);
        Assert.NotNull(outMsg);
        Assert.NotNull(plus1);
        Assert.Equal(42, JObject.Parse(dbl.Value.payload)["dbl"][0][1].Value<double>());
    }

    [Fact]
    public void RoleTaskReadsTagsOfItsRoleAndEchoesRepeatedCommands()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var config = WriteConfig(dir, broker.Port, "r1", "false,out,300,,$in * 2,\n");
        using var listener = new Listener(broker.Port, "xda.json://#");
        using var module = new ModuleProcess("dxscript", $"-s=c -c={config}");
        Assert.True(module.WaitForOutput("Connected to server"), module.Output);
        Thread.Sleep(500);

        listener.Publish("xda.json://DEM0/r1/in", $$"""{"in":[[{{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}},21]]}""").Wait();
        Assert.NotNull(WaitForTag(listener, "r1", "out", 42));
        listener.Publish("xda.json://DEM0.FE.1/r1/onchange", $$"""{"in":[[{{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}},5]]}""").Wait();

        Assert.NotNull(WaitForTag(listener, "r1", "in", 5));
    }
}
