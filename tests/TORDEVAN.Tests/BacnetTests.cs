using System.Globalization;
using System.IO.BACnet;
using BacnetDevice;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

// quaneno (004) against the stand-in BACnet/IP device (stubs/BacnetDevice) on a free loopback port; BACNET_IP_BROADCAST
// points the module's Who-Is at it.
public class BacnetTests
{
    private const string Csv = "disable,name,description,objectType,address,type,length,default,scale,property,index,priority\n"
        + ",av1,,2,1,float,1,,1,,,8\n,bv1,,5,1,bool,1,,1,,,\n";

    private static StandInDevice Device()
    {
        var device = new StandInDevice(1234);
        device.Set(BacnetObjectTypes.OBJECT_ANALOG_VALUE, 1, 21.5f);
        device.Set(BacnetObjectTypes.OBJECT_BINARY_VALUE, 1, new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, 1u));
        return device;
    }

    private static ModuleProcess Start(Broker broker, StandInDevice device, params string[] tasks)
    {
        var dir = TempDir.Create();
        var taskJson = tasks.Select(t => $$"""{ "id": "{{t}}", "url": "47808", "deviceId": {{device.DeviceId}}, "trigger": 300, "subscription": {{(t == "cov" ? "true" : "false")}}, "data": [ { "$csv": "quaneno.csv" } ] }""");
        File.WriteAllText(Path.Combine(dir, "quaneno.json"),
            $"{{ \"servers\": [ {{ \"url\": \"127.0.0.1:{broker.Port}\", \"project\": \"DEM0\" }} ], \"id\": \"bac\", \"task\": [ {string.Join(",", taskJson)} ] }}");
        File.WriteAllText(Path.Combine(dir, "quaneno.csv"), Csv);
        Environment.SetEnvironmentVariable("BACNET_IP_BROADCAST", "127.0.0.1:" + device.Port);
        return new ModuleProcess("quaneno", $"-s=c -c={dir}/quaneno.json");
    }

    // Waits for a message that carries `tag` with `value` (compared as JSON text).
    private static bool Until(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        return condition();
    }

    [Fact]
    public void DiscoveredDeviceValuesReachTagsBySubscriptionAndByPolling()
    {
        using var broker = new Broker();
        using var device = Device();
        using var listener = new Listener(broker.Port, "xda.json://#");
        using var module = Start(broker, device, "cov", "poll");

        foreach (var task in new[] { "cov", "poll" })
        {
            Assert.True(listener.Seen($"bac.{task}.av1", "21.5"), module.Output);
            Assert.True(listener.Seen($"bac.{task}.bv1", "1"), module.Output);
        }
        device.Set(BacnetObjectTypes.OBJECT_ANALOG_VALUE, 1, 30f);
        Assert.True(listener.Seen("bac.cov.av1", "30"), module.Output);
        Assert.True(listener.Seen("bac.poll.av1", "30"), module.Output);
    }

    [Fact]
    public void TagWriteCommandsItsPriorityAndNullRelinquishesIt()
    {
        using var broker = new Broker();
        using var device = Device();
        using var listener = new Listener(broker.Port, "xda.json://#");
        using var module = Start(broker, device, "poll");
        Assert.True(listener.Seen("bac.poll.av1", "21.5"), module.Output);

        listener.Publish("xda.json://DEM0/DEM0/bac.poll.av1", $"{{\"bac.poll.av1\":[[{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},55]]}}").Wait();
        Assert.True(Until(() => Equals(device.PrioritiesOf(BacnetObjectTypes.OBJECT_ANALOG_VALUE, 1)[7], 55f)), module.Output);
        Assert.Equal(55f, device.PresentValueOf(BacnetObjectTypes.OBJECT_ANALOG_VALUE, 1));

        listener.Publish("xda.json://DEM0/DEM0/bac.poll.av1", $"{{\"bac.poll.av1\":[[{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},null]]}}").Wait();
        Assert.True(Until(() => device.PrioritiesOf(BacnetObjectTypes.OBJECT_ANALOG_VALUE, 1).All(p => p == null)), module.Output);
        Assert.Equal(21.5f, device.PresentValueOf(BacnetObjectTypes.OBJECT_ANALOG_VALUE, 1));
    }
}
