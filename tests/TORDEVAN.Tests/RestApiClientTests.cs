// dxrestapicli (002): an HTTP request on a timer (basic auth here; two tasks on one interval) or on a tag named by an array trigger -> tags from the JSON reply, and the reply's names in <id>.<task>.all.csv.
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

public class RestApiClientTests
{
    [Fact]
    public void TimedRequestWithBasicAuthPublishesReplyFieldsAsTags()
    {
        using var broker = new Broker();
        var port = Broker.FreePort();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("u:p"));
        _ = Task.Run(() =>
        {
            while (http.IsListening)
            {
                var ctx = http.GetContext();
                var ok = ctx.Request.Headers["Authorization"] == expected && ctx.Request.Url.AbsolutePath == "/api/data";
                var body = Encoding.UTF8.GetBytes(ok ? """{"temp":21.5,"items":[{"v":1},{"v":2}],"nested":{"a":"x"}}""" : "{}");
                ctx.Response.StatusCode = ok ? 200 : 401;
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(body);
                ctx.Response.Close();
            }
        });
        var dir = TempDir.Create();
        var config = Path.Combine(dir, "dxrestapicli.json");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ], "id": "rest", "meta": { "name": "dxrestapicli" },
              "task": [ { "enable": true, "id": "api", "url": "http://127.0.0.1:{{port}}/", "path": "api/data", "authType": "basic", "authID": "u", "authPassword": "p",
                          "method": "get", "body": "", "header": [], "trigger": 300, "data": [ { "$csv": "api.csv" } ] },
                        { "enable": true, "id": "b", "url": "http://127.0.0.1:{{port}}/", "path": "api/data", "authType": "basic", "authID": "u", "authPassword": "p",
                          "method": "get", "body": "", "header": [], "trigger": 300, "data": [ { "$csv": "api.csv" } ] },
                        { "enable": true, "id": "c", "url": "http://127.0.0.1:{{port}}/", "path": "api/data", "authType": "basic", "authID": "u", "authPassword": "p",
                          "method": "get", "body": "", "header": [], "trigger": [ "${go}" ], "data": [ { "$csv": "api.csv" } ] } ] }
            """);
        File.WriteAllText(Path.Combine(dir, "api.csv"), "name,type\ntemp,\nitems[1].v,\nnested.a,\n");
        using var listener = new Listener(broker.Port, "xda.json://#");
        using var module = new ModuleProcess("dxrestapicli", $"-s=c -c={config}", dir);

        var msg = listener.WaitFor(m => m.topic.EndsWith("/DEM0/onchange") && m.payload.Contains("\"rest.api.nested.a\""));

        Assert.NotNull(msg);
        var tags = JObject.Parse(msg.Value.payload);
        Assert.Equal(21.5, (double)tags["rest.api.temp"][0][1]);
        Assert.Equal(2.0, (double)tags["rest.api.items[1].v"][0][1]);
        Assert.Equal("x", (string)tags["rest.api.nested.a"][0][1]);
        Assert.Equal("name,type\ntemp,\nitems[0].v,\nitems[1].v,\nnested.a,\n", File.ReadAllText(Path.Combine(dir, "rest.api.all.csv")).Replace("\r", ""));
        Assert.Contains("Task 'api': 200 OK.", module.Output);
        Assert.True(listener.Seen("rest.b.temp", "21.5"), module.Output);
        listener.Publish("xda.json://DEM0/DEM0/go", $"{{\"go\":[[{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},1]]}}").Wait();
        Assert.True(listener.Seen("rest.c.temp", "21.5"), module.Output);
    }

    [Fact]
    public void EqualityTriggeredPostSendsHeaderWithSpacesAndColonAndInlineBodyWithSlash()
    {
        using var broker = new Broker();
        var port = Broker.FreePort();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        _ = Task.Run(() =>
        {
            while (http.IsListening)
            {
                var ctx = http.GetContext();
                var ok = ctx.Request.HttpMethod == "POST" && ctx.Request.Headers["X-Note"] == "a b:c"
                    && new StreamReader(ctx.Request.InputStream).ReadToEnd() == """{"path":"a/b"}""";
                var body = Encoding.UTF8.GetBytes(ok ? """{"temp":21.5}""" : "{}");
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(body);
                ctx.Response.Close();
            }
        });
        var dir = TempDir.Create();
        var config = Path.Combine(dir, "dxrestapicli.json");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ], "id": "rest", "meta": { "name": "dxrestapicli" },
              "task": [ { "enable": true, "id": "d", "url": "http://127.0.0.1:{{port}}/", "path": "api/data", "authType": "anonymous",
                          "method": "post", "body": "{\"path\":\"a/b\"}", "header": [ "X-Note: a b:c" ], "trigger": [ "${go} = 1", "${level} > 5" ], "data": [ { "$csv": "api.csv" } ] } ] }
            """);
        File.WriteAllText(Path.Combine(dir, "api.csv"), "name,type\ntemp,\n");
        using var listener = new Listener(broker.Port, "xda.json://#");
        using var module = new ModuleProcess("dxrestapicli", $"-s=c -c={config}", dir);
        Assert.NotNull(listener.WaitFor(m => m.topic.StartsWith("xda.json://DEM0.dxrestapicli.") && m.topic.EndsWith("/DEM0/onchange")));

        // a text value compared with the number neither triggers nor stops the trigger
        listener.Publish("xda.json://DEM0/DEM0/level", $"{{\"level\":[[{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},\"idle\"]]}}").Wait();
        listener.Publish("xda.json://DEM0/DEM0/go", $"{{\"go\":[[{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},0]]}}").Wait();
        Assert.Null(listener.WaitFor(m => m.payload.Contains("\"rest.d.temp\""), 2000));
        listener.Publish("xda.json://DEM0/DEM0/go", $"{{\"go\":[[{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},1]]}}").Wait();
        Assert.True(listener.Seen("rest.d.temp", "21.5"), module.Output);
    }
}
