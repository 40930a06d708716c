// calrinex (029): JSON from an external broker -> tags by JSONPath; a writing task turns the project's tag changes into JSON on its topic there.
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

public class MqttMapTests
{
    [Fact]
    public void ExternalJsonBecomesTagsAndTagChangesBecomeJson()
    {
        using var broker = new Broker();
        using var external = new Broker();
        var dir = TempDir.Create();
        var config = Path.Combine(dir, "calrinex.json");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ], "id": "Mqtt", "meta": { "name": "Mqtt" }, "update": [ "500" ],
              "task": [ { "enable": true, "id": "plc1", "server": { "url": "127.0.0.1:{{external.Port}}" }, "topic": "plant/+/data", "data": [ { "$csv": "plc1.csv" } ] },
                        { "enable": true, "id": "w1", "server": { "url": "127.0.0.1:{{external.Port}}" }, "topic": "ext/out", "readOnly": false, "data": [ { "$csv": "w1.csv" } ] } ] }
            """);
        File.WriteAllText(Path.Combine(dir, "plc1.csv"), "disable,name,address,time,description\nfalse,$.name,$.value,$.timestamp,\n");
        File.WriteAllText(Path.Combine(dir, "w1.csv"), "disable,name,address,time,description\nfalse,x,$.a.b,,\n");
        using var project = new Listener(broker.Port, "xda.json://+/DEM0/onchange");
        using var outside = new Listener(external.Port, "ext/out");
        using var module = new ModuleProcess("calrinex", $"-s=c -c={config}", dir);
        Assert.True(module.WaitForOutput("Subscribed to: "), module.Output);

        (string topic, string payload)? tag = null, json = null;
        for (int i = 0; i < 20 && (tag == null || json == null); i++)
        {
            outside.Publish("plant/a1/data", """{"name":"temp","value":21.5,"timestamp":"2025-01-01T10:00:01Z"}""").Wait();
            project.Publish("xda.json://DEM0.other.x1/DEM0/onchange", $$"""{"Mqtt.w1.x":[[1796925679768,{{42 + i}}]]}""").Wait();
            tag = project.WaitFor(m => m.payload.Contains("\"Mqtt.plc1.temp\""), 500);
            json = outside.WaitFor(m => m.topic == "ext/out", 500);
        }

        Assert.NotNull(tag);
        var row = JObject.Parse(tag.Value.payload)["Mqtt.plc1.temp"][0];
        Assert.Equal(21.5, (double)row[1]);
        Assert.Equal(new DateTime(2025, 1, 1, 10, 0, 1, DateTimeKind.Utc), ((DateTime)row[0]).ToUniversalTime());
        Assert.True(json != null, module.Output);
        Assert.True((int)JObject.Parse(json.Value.payload)["a"]["b"] >= 42, json.Value.payload);
    }
}
