// dxforward (038): on trigger, tag values (from another module's onchange, or a plain tag topic) go into a text file, a PDF and a mail (to a one-shot SMTP sink), and <name>.output pulses.
// File name and mail subject come from tags (the subject inside an onchange batch); the mail has a header and footer and goes out only once there is content.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace TORDEVAN.Tests;

public class ForwardTests
{
    private static Task<string> SmtpSink(TcpListener server) => Task.Run(() =>
    {
        using var client = server.AcceptTcpClient();
        using var stream = client.GetStream();
        var reader = new StreamReader(stream);
        var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
        var mail = new StringBuilder();
        bool data = false;
        writer.WriteLine("220 sink");
        for (string line; (line = reader.ReadLine()) != null;)
        {
            if (data) { if (line == ".") { data = false; writer.WriteLine("250 ok"); } else mail.AppendLine(line); }
            else if (line.StartsWith("DATA")) { data = true; writer.WriteLine("354 go"); }
            else if (line.StartsWith("QUIT")) { writer.WriteLine("221 bye"); break; }
            else writer.WriteLine("250 ok");
        }
        return mail.ToString();
    });

    [Fact]
    public void TriggerWritesTextPdfAndMailAndPulsesOutput()
    {
        using var broker = new Broker();
        var smtp = new TcpListener(IPAddress.Loopback, 0);
        smtp.Start();
        var mail = SmtpSink(smtp);
        var dir = TempDir.Create();
        var outDir = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
        var config = Path.Combine(dir, "dxforward.json");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ], "id": "fwd", "meta": { "name": "dxforward" },
              "task": [ { "enable": true, "id": "t1", "type": "text", "url": "{{outDir}}", "trigger": 300, "data": [ { "$csv": "t1.csv" } ] },
                        { "enable": true, "id": "p1", "type": "pdf", "url": "{{outDir}}", "trigger": 300, "data": [ { "$csv": "p1.csv" } ] },
                        { "enable": true, "id": "m1", "type": "email", "url": "127.0.0.1:{{((IPEndPoint)smtp.LocalEndpoint).Port}}", "uid": "dx@example.com",
                          "reply": "ops@example.com", "format": "text", "header": "head.txt", "footer": "foot.txt", "trigger": 300, "data": [ { "$csv": "m1.csv" } ] } ] }
            """);
        const string header = "disable,name,title,content,trigger,description\n";
        File.WriteAllText(Path.Combine(dir, "t1.csv"), header + ",log,${fname},{line},,\n");
        File.WriteAllText(Path.Combine(dir, "p1.csv"), header + ",rep,report,{line},,\n");
        File.WriteAllText(Path.Combine(dir, "m1.csv"), header + ",alarm,${subj},{note},,\n");
        File.WriteAllText(Path.Combine(dir, "head.txt"), "Dear operator,");
        File.WriteAllText(Path.Combine(dir, "foot.txt"), "-- dxforward");
        using var listener = new Listener(broker.Port, "xda.json://#");
        listener.Publish("xda.json://DEM0/DEM0/fname", """{"fname":[[1796925679768,"report.txt"]]}""", retain: true).Wait();
        using var module = new ModuleProcess("dxforward", $"-s=c -c={config}", dir);
        Assert.NotNull(listener.WaitFor(m => m.topic.EndsWith("/onchange") && m.payload.Contains("\"fwd.m1\":[[")));
        Thread.Sleep(1000); // a few trigger ticks with nothing buffered: header and footer alone send no mail

        listener.Publish("xda.json://DEM0.other.x1/DEM0/onchange", """{"line":[[1796925679768,"first line\\nsecond line"]],"subj":[[1796925679768,"Pump report"]]}""").Wait();
        listener.Publish("xda.json://DEM0/DEM0/note", """{"note":[[1796925679768,"pump 3 stopped"]]}""", retain: true).Wait();

        foreach (var name in new[] { "log", "rep", "alarm" })
        {
            Assert.NotNull(listener.WaitFor(m => m.topic.EndsWith($"/{name}.output") && m.payload.Contains("true")));
            Assert.NotNull(listener.WaitFor(m => m.topic.EndsWith($"/{name}.output") && m.payload.Contains("false")));
        }
        Assert.Equal("first line\nsecond line", File.ReadAllText(Path.Combine(outDir, "report.txt")));
        var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", $"{Path.Combine(outDir, "report.pdf")} -") { RedirectStandardOutput = true });
        Assert.Equal("first line\nsecond line", pdftotext.StandardOutput.ReadToEnd().Trim());
        Assert.True(mail.Wait(10000), module.Output);
        Assert.Contains("Subject: Pump report", mail.Result);
        Assert.Contains("Content-Type: text/plain", mail.Result);
        Assert.Contains("Dear operator,\npump 3 stopped\n-- dxforward", mail.Result.Replace("\r", ""));
        smtp.Stop();
    }

    [Fact]
    public void RowsSharingAContentTagStartAnExistingPdfIsKeptAndAttachmentsAreClosed()
    {
        using var broker = new Broker();
        var smtp = new TcpListener(IPAddress.Loopback, 0);
        smtp.Start();
        var mail = SmtpSink(smtp);
        var dir = TempDir.Create();
        var outDir = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
        var attachment = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "att")).FullName, "shift.txt");
        File.WriteAllText(attachment, "shift log");
        File.WriteAllText(Path.Combine(outDir, "report.pdf"), "last week's report");
        var config = Path.Combine(dir, "dxforward.json");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ], "id": "fwd", "meta": { "name": "dxforward" },
              "task": [ { "enable": true, "id": "t1", "type": "text", "url": "{{outDir}}", "trigger": 300, "data": [ { "$csv": "t1.csv" } ] },
                        { "enable": true, "id": "p1", "type": "pdf", "url": "{{outDir}}", "trigger": 300, "data": [ { "$csv": "p1.csv" } ] },
                        { "enable": true, "id": "m1", "type": "email", "url": "127.0.0.1:{{((IPEndPoint)smtp.LocalEndpoint).Port}}", "uid": "dx@example.com",
                          "reply": "ops@example.com", "format": "text", "attach": [ "att/*.txt" ], "trigger": 300, "data": [ { "$csv": "m1.csv" } ] } ] }
            """);
        const string header = "disable,name,title,content,trigger,description\n";
        File.WriteAllText(Path.Combine(dir, "t1.csv"), header + ",a,a.txt,{a},,\n,b,b.txt,{b},,\n,b2,b2.txt,{b},,\n");
        File.WriteAllText(Path.Combine(dir, "p1.csv"), header + ",rep,${fname},{a},,\n");
        File.WriteAllText(Path.Combine(dir, "m1.csv"), header + ",mail,Shift,{a},,\n");
        using var listener = new Listener(broker.Port, "xda.json://#");
        listener.Publish("xda.json://DEM0/DEM0/fname", """{"fname":[[1796925679768,"report"]]}""", retain: true).Wait();
        using var module = new ModuleProcess("dxforward", $"-s=c -c={config}", dir);
        Assert.NotNull(listener.WaitFor(m => m.topic.EndsWith("/onchange") && m.payload.Contains("\"fwd.m1\":[[")));
        Thread.Sleep(1000);

        listener.Publish("xda.json://DEM0/DEM0/a", """{"a":[[1796925679768,"x"]]}""").Wait();
        foreach (var name in new[] { "a", "rep", "mail" })
            Assert.NotNull(listener.WaitFor(m => m.topic.EndsWith($"/{name}.output") && m.payload.Contains("false")));
        Assert.Equal("x", File.ReadAllText(Path.Combine(outDir, "a.txt")));
        Assert.Equal("last week's report", File.ReadAllText(Path.Combine(outDir, "report.pdf")));
        Assert.Single(Directory.GetFiles(outDir, "report-*.pdf"));
        Assert.True(mail.Wait(10000), module.Output);
        Assert.Contains("filename=shift.txt", mail.Result);
        Thread.Sleep(1000); // more trigger ticks, each building the mail again
        int handles = Directory.GetDirectories("/proc").Where(d => int.TryParse(Path.GetFileName(d), out _)).Sum(d =>
        {
            try { return Directory.GetFiles(Path.Combine(d, "fd")).Count(f => new FileInfo(f).LinkTarget == attachment); }
            catch (Exception) { return 0; }
        });
        Assert.True(handles <= 1, $"{handles} handles open on the attachment");
        smtp.Stop();
    }
}
