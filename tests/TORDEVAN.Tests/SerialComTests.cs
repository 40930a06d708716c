// dxcustdrv (025): lines written to one end of a socat pty pair become tags (Bgn/End + regex, plain line, regex, Bgn/End); each line is matched against every row, every line waiting at a tick.
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

public class SerialComTests
{
    [Fact]
    public void SerialLinesMatchedByRegexBecomeTags()
    {
        var dir = TempDir.Create();
        string a = Path.Combine(dir, "a"), b = Path.Combine(dir, "b");
        var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={a} pty,raw,echo=0,link={b}") { RedirectStandardError = true });
        try
        {
            for (int i = 0; i < 50 && !File.Exists(b); i++) Thread.Sleep(100);
            using var broker = new Broker();
            var config = Path.Combine(dir, "dxcustdrv.json");
            File.WriteAllText(config, $$"""
                { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ], "id": "cust", "meta": { "name": "dxcustdrv" },
                  "task": [ { "enable": true, "id": "p1", "url": "{{a}}", "baudRate": 9600, "parity": "n", "stopBit": 1, "trigger": 200,
                              "data": [ { "$csv": "dxcustdrv.csv" } ] } ] }
                """);
            File.WriteAllText(Path.Combine(dir, "dxcustdrv.csv"),
                "disable,name,Bgn,packet,End,EOL,description,scale\n,temp,T=,[0-9.]+,C,,,\n,raw,,,,,,\n,weight,,W[0-9]+,,,,\n,state,S:,,!,,,\n");
            using var listener = new Listener(broker.Port, "xda.json://#");
            using var module = new ModuleProcess("dxcustdrv", $"-s=c -c={config}");
            Assert.NotNull(listener.WaitFor(m => m.topic.EndsWith("/onchange") && JObject.Parse(m.payload)["cust.p1"]?[0][1].Value<bool>() == true));

            using (var port = new FileStream(b, FileMode.Open, FileAccess.Write))
                foreach (var line in new[] { "xx W123 yy\n", "S:RUN!\n", "hello world\n", "T=21.5C\n" })
                {
                    port.Write(System.Text.Encoding.ASCII.GetBytes(line));
                    port.Flush();
                    Thread.Sleep(500);
                }
            File.WriteAllText(b, string.Concat(Enumerable.Range(0, 100).Select(i => $"n{i}\n")));  // a backlog: 100 lines at once, 20 s at one line per tick

            Assert.True(listener.Seen("cust.p1.temp", "21.5"));
            Assert.True(listener.Seen("cust.p1.raw", "hello world"));
            Assert.True(listener.Seen("cust.p1.weight", "W123"));
            Assert.True(listener.Seen("cust.p1.state", "S:RUN!"), module.Output);
            Assert.True(listener.Seen("cust.p1.raw", "n99"), module.Output);
        }
        finally
        {
            socat.Kill();
            socat.WaitForExit(2000);
        }
    }
}
