using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

// solvalor (021): alarm/audit conditions on tags -> onalm/onaudit/onchange, acknowledged through onalm.
public class AlarmTests
{
    private const string Header = "disable,name,msg,v1,cond1,v2,cond2,v3,deadbandVal,deadbandType,role,description\n";

    private sealed class AlarmRun : IDisposable
    {
        private readonly Broker broker = new();
        private readonly Listener listener;
        private readonly ModuleProcess module;

        public AlarmRun(string alarmCsv, string auditCsv = "")
        {
            var dir = TempDir.Create();
            var config = Path.Combine(dir, "solvalor.json");
            File.WriteAllText(config, $$"""
                { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ],
                  "id": "log1", "meta": { "name": "solvalor" }, "update": [ "200" ],
                  "task": [ { "id": "device1", "mode": "Alarm", "data": [ { "$csv": "alarm.csv" } ] },
                            { "id": "audit1", "mode": "Audit", "data": [ { "$csv": "audit.csv" } ] } ] }
                """);
            File.WriteAllText(Path.Combine(dir, "alarm.csv"), Header + alarmCsv);
            File.WriteAllText(Path.Combine(dir, "audit.csv"), Header + auditCsv);
            listener = new Listener(broker.Port, "xda.json://#");
            module = new ModuleProcess("solvalor", $"-s=c -c={config}");
            foreach (var task in new[] { "log1.device1", "log1.audit1" })        // tasks started: their handlers are wired
                Assert.True(listener.WaitFor(m => m.topic.StartsWith("xda.json://DEM0.solvalor.") && m.payload.StartsWith("{")
                    && JObject.Parse(m.payload)[task]?[0][1].Type == JTokenType.Boolean && (bool)JObject.Parse(m.payload)[task][0][1]) != null, module.Output);
        }

        public string Output => module.Output;

        // A module's onchange multipub carrying tag values.
        public void Send(params (string tag, double value)[] values)
        {
            listener.Messages.Clear();
            var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var payload = "{" + string.Join(",", values.Select(v => $"\"{v.tag}\":[[{ts},{v.value}]]")) + "}";
            listener.Publish("xda.json://DEM0.sim.1/DEM0/onchange", payload).Wait();
        }

        // An operator acknowledging an alarm: state 4 on onalm.
        public void Ack(string alarm)
        {
            listener.Messages.Clear();
            var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            listener.Publish("xda.json://DEM0.hmi.1/DEM0/onalm", $$"""{"{{alarm}}":[[{{ts}},[4]]]}""").Wait();
        }

        // Rows [ts, value] the module published for an alarm on one of its topics since the last Send/Ack.
        public IEnumerable<JToken> Rows(string topic, string alarm) => listener.Messages
            .Where(m => m.topic.StartsWith("xda.json://DEM0.solvalor.") && m.topic.EndsWith("/DEM0/" + topic) && m.payload.StartsWith("{"))
            .SelectMany(m => JObject.Parse(m.payload)[alarm] as JArray ?? new JArray());

        public bool Wait(string topic, string alarm, Func<JToken, bool> match, int timeoutMs = 8000) =>
            listener.WaitFor(_ => Rows(topic, alarm).Any(match), timeoutMs) != null;

        public void Dispose()
        {
            module.Dispose();
            listener.Dispose();
            broker.Dispose();
        }
    }

    private static int State(JToken onalmRow) => (int)onalmRow[1][0];
    private static int Code(JToken onchangeRow) => (int)onchangeRow[1];

    [Fact]
    public void AlarmIsRaisedAcknowledgedAndClosed()
    {
        const string a = "log1.device1.HiTemp";
        using var run = new AlarmRun("false,HiTemp,Temperature high,$T1,>,50,,,,,,\n");

        run.Send(("T1", 60));
        Assert.True(run.Wait("onalm", a, r => State(r) == 1 && (double)r[1][1] == 60), run.Output);
        Assert.True(run.Wait("onchange", a, r => Code(r) == 4));     // active, not acknowledged

        run.Ack(a);
        Assert.True(run.Wait("onchange", a, r => Code(r) == 2));     // active, acknowledged

        run.Send(("T1", 30));
        Assert.True(run.Wait("onalm", a, r => State(r) == 7));       // closed
        Assert.Contains(run.Rows("onalm", a), r => State(r) == 2);   // after going inactive
        Assert.True(run.Wait("onchange", a, r => Code(r) == 0));
    }

    [Fact]
    public void DeadbandKeepsAlarmActiveUntilValueLeavesTheBandThenAckCloses()
    {
        const string fixedVal = "log1.device1.Fixed", percent = "log1.device1.Pct", low = "log1.device1.LowPct", neg = "log1.device1.NegPct";
        using var run = new AlarmRun("false,Fixed,,$T1,>,50,,,5,,,\nfalse,Pct,,$T2,>,50,,,10,%,,\nfalse,LowPct,,$T5,<,20,,,10,%,,\nfalse,NegPct,,$T6,<,-20,,,10,%,,\n");

        run.Send(("T1", 60), ("T2", 60), ("T5", 15), ("T6", -25));
        Assert.True(run.Wait("onalm", fixedVal, r => State(r) == 1), run.Output);
        Assert.True(run.Wait("onalm", percent, r => State(r) == 1));
        Assert.True(run.Wait("onalm", low, r => State(r) == 1));
        Assert.True(run.Wait("onalm", neg, r => State(r) == 1));

        run.Send(("T1", 48), ("T2", 48), ("T5", 21), ("T6", -19));     // past the limit, inside the band (a '<' band lies above 20, -20's up to -18)
        Thread.Sleep(1500);
        Assert.DoesNotContain(run.Rows("onalm", fixedVal), r => State(r) == 2);
        Assert.DoesNotContain(run.Rows("onalm", percent), r => State(r) == 2);
        Assert.DoesNotContain(run.Rows("onalm", low), r => State(r) == 2);
        Assert.DoesNotContain(run.Rows("onalm", neg), r => State(r) == 2);

        run.Send(("T1", 40), ("T2", 40), ("T5", 23));                  // out of the band
        Assert.True(run.Wait("onalm", fixedVal, r => State(r) == 2));
        Assert.True(run.Wait("onalm", percent, r => State(r) == 2));
        Assert.True(run.Wait("onalm", low, r => State(r) == 2));
        Assert.True(run.Wait("onchange", fixedVal, r => Code(r) == 1)); // inactive, not acknowledged

        run.Ack(fixedVal);
        Assert.True(run.Wait("onalm", fixedVal, r => State(r) == 7));
        Assert.True(run.Wait("onchange", fixedVal, r => Code(r) == 0));
    }

    [Fact]
    public void RangeOnChangeAndAuditConditions()
    {
        const string range = "log1.device1.Range", changed = "log1.device1.Changed", audit = "log1.audit1.ValveOpen";
        using var run = new AlarmRun("false,Range,,10,<,$T3,<,20,,,,\nfalse,Changed,,$T4,!=,$T4,,,,,,\n", "false,ValveOpen,,$V1,=,1,,,,,,\n");

        run.Send(("T3", 15));                                            // 10 < T3 < 20
        Assert.True(run.Wait("onalm", range, r => State(r) == 1), run.Output);
        run.Send(("T3", 25));
        Assert.True(run.Wait("onalm", range, r => State(r) == 2));

        run.Send(("T4", 3));                                             // any change: active, then inactive a second later
        Assert.True(run.Wait("onalm", changed, r => State(r) == 1));
        Assert.True(run.Wait("onalm", changed, r => State(r) == 2));

        run.Send(("V1", 1));                                             // audit: recorded active and closed at once, no alarm
        Assert.True(run.Wait("onaudit", audit, r => State(r) == 1));
        Assert.Contains(run.Rows("onaudit", audit), r => State(r) == 7);
        Assert.Empty(run.Rows("onalm", audit));
    }
}
