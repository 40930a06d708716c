// Test helpers: a private mosquitto broker, module processes started from bin/, and an MQTT listener.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MQTTnet;

// each test starts its own broker and module processes: run them one at a time so their timeouts hold on a small machine
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TORDEVAN.Tests;

public sealed class Broker : IDisposable
{
    public int Port { get; } = FreePort();
    private readonly Process process;

    public Broker()
    {
        var conf = Path.Combine(Path.GetTempPath(), $"mosquitto-{Port}.conf");
        File.WriteAllText(conf, $"listener {Port} 127.0.0.1\nallow_anonymous true\n");
        process = Process.Start(new ProcessStartInfo("mosquitto", $"-c {conf}") { RedirectStandardError = true, RedirectStandardOutput = true });
        for (int i = 0; i < 50 && !Listening(Port); i++) Thread.Sleep(100);
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static bool Listening(int port)
    {
        try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); return true; }
        catch { return false; }
    }

    public void Dispose()
    {
        try { process.Kill(); process.WaitForExit(2000); } catch { }
    }
}

public sealed class ModuleProcess : IDisposable
{
    public static readonly string BinDir = Path.GetDirectoryName(typeof(ModuleProcess).Assembly.Location);
    private readonly Process process;
    private readonly StringBuilder output = new();

    public ModuleProcess(string name, string args, string workDir = null)
    {
        var psi = new ProcessStartInfo(Path.Combine(BinDir, name), args)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            WorkingDirectory = workDir ?? BinDir
        };
        process = Process.Start(psi);
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }
    public bool HasExited => process.HasExited;

    public bool WaitForOutput(string text, int timeoutMs = 15000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            if (Output.Contains(text)) return true;
            Thread.Sleep(100);
        }
        return false;
    }

    /// <summary>Stops the module as a service stop does (SIGTERM): it runs its shutdown.</summary>
    public void Stop()
    {
        Process.Start("kill", $"-TERM {process.Id}").WaitForExit();
        process.WaitForExit(15000);
    }

    public void Dispose()
    {
        try { if (!process.HasExited) { process.Kill(true); process.WaitForExit(3000); } } catch { }
    }
}

/// <summary>Subscribes to a broker and keeps every message received (topic, payload).</summary>
public sealed class Listener : IDisposable
{
    private readonly IMqttClient client = new MqttClientFactory().CreateMqttClient();
    public ConcurrentQueue<(string topic, string payload)> Messages { get; } = new();

    public Listener(int port, params string[] topics)
    {
        client.ApplicationMessageReceivedAsync += e =>
        {
            Messages.Enqueue((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString() ?? ""));
            return Task.CompletedTask;
        };
        client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).Build()).Wait();
        foreach (var t in topics)
            client.SubscribeAsync(t).Wait();
    }

    public Task Publish(string topic, string payload, bool retain = false) =>
        client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).WithRetainFlag(retain).Build());

    public (string topic, string payload)? WaitFor(Func<(string topic, string payload), bool> match, int timeoutMs = 15000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            foreach (var m in Messages)
                if (match(m)) return m;
            Thread.Sleep(100);
        }
        return null;
    }

    /// <summary>Whether a message carrying the value for the tag arrives; fromModule skips plain tag topics (the test's own writes).</summary>
    public bool Seen(string tag, string value, bool fromModule = false) => WaitFor(m =>
    {
        if (fromModule && m.topic.StartsWith("xda.json://DEM0/")) return false;
        try { return Newtonsoft.Json.Linq.JObject.Parse(m.payload)[tag]?.Any(e => Convert.ToString(e[1], System.Globalization.CultureInfo.InvariantCulture) == value) == true; }
        catch { return false; }
    }) != null;

    public void Dispose()
    {
        try { client.DisconnectAsync().Wait(2000); } catch { }
        client.Dispose();
    }
}

public static class TempDir
{
    public static string Create()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dxtest-" + Guid.NewGuid().ToString("N")[..8], "proj");
        Directory.CreateDirectory(dir);
        return dir;
    }
}
