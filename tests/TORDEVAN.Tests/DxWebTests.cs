using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace TORDEVAN.Tests;

public class DxWebTests
{
    // Writes dxweb.json serving "./site" on a free port; returns (config path, web port).
    private static (string config, int port) WriteConfig(string dir, int brokerPort, bool https = false)
    {
        int port = Broker.FreePort();
        var config = Path.Combine(dir, "dxweb.json");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{brokerPort}}", "project": "DEM0" } ],
              "id": "web", "meta": { "name": "dxweb" },
              "task": [ { "enable": true, "id": "web01", "port": "{{port}}", "url": "./site", "https": {{(https ? "true" : "false")}}, "data": [ { "$csv": "dxweb.csv" } ] } ] }
            """);
        Directory.CreateDirectory(Path.Combine(dir, "site"));
        return (config, port);
    }

    private static HttpClient Client() =>
        new(new HttpClientHandler { AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true });

    private static ModuleProcess Start(string config, string workDir = null)
    {
        var module = new ModuleProcess("dxweb", $"-s=c -c={config}", workDir);
        module.WaitForOutput("Application started");
        return module;
    }

    [Fact]
    public async Task ServesUrlFolderAndRedirectsRootToIndex()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var (config, port) = WriteConfig(dir, broker.Port);
        File.WriteAllText(Path.Combine(dir, "site", "about.html"), "about");
        File.WriteAllText(Path.Combine(dir, "site", "index.html"), "home");
        using var module = Start(config);
        using var http = Client();

        var root = await http.GetAsync($"http://127.0.0.1:{port}/");
        Assert.Equal(HttpStatusCode.Redirect, root.StatusCode);
        Assert.Equal("/index.html", root.Headers.Location?.OriginalString);
        Assert.Equal("home", await http.GetStringAsync($"http://127.0.0.1:{port}/index.html"));
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"http://127.0.0.1:{port}/missing.html")).StatusCode);
    }

    [Fact]
    public async Task RootIsNotFoundWhenFolderHasNoPage()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var (config, port) = WriteConfig(dir, broker.Port);
        File.WriteAllText(Path.Combine(dir, "site", "a.txt"), "text");
        using var module = Start(config);
        using var http = Client();

        Assert.Equal("text", await http.GetStringAsync($"http://127.0.0.1:{port}/a.txt"));
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"http://127.0.0.1:{port}/")).StatusCode);
    }

    [Fact]
    public async Task WwwrootBesideConfigIsServedUnderDemo()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var (config, port) = WriteConfig(dir, broker.Port);
        Directory.CreateDirectory(Path.Combine(dir, "wwwroot"));
        File.WriteAllText(Path.Combine(dir, "wwwroot", "demo.html"), "demo page");
        using var module = Start(config);
        using var http = Client();

        Assert.Equal("demo page", await http.GetStringAsync($"http://127.0.0.1:{port}/demo/demo.html"));
    }

    [Fact]
    public async Task HttpsServesOnlyWithACertificate()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var (config, port) = WriteConfig(dir, broker.Port, https: true);
        File.WriteAllText(Path.Combine(dir, "site", "index.htm"), "secure");
        using (var noCert = new ModuleProcess("dxweb", $"-s=c -c={config}", dir))
            Assert.True(noCert.WaitForOutput("Web server failed to start"), noCert.Output);

        // Kestrel's default certificate, read from appsettings.json in the working directory
        using var rsa = RSA.Create(2048);
        var cert = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        File.WriteAllBytes(Path.Combine(dir, "cert.pfx"), cert.Export(X509ContentType.Pfx, "pw"));
        File.WriteAllText(Path.Combine(dir, "appsettings.json"),
            """{ "Kestrel": { "Certificates": { "Default": { "Path": "cert.pfx", "Password": "pw" } } } }""");
        using var module = Start(config, dir);
        using var http = Client();

        Assert.Equal("secure", await http.GetStringAsync($"https://127.0.0.1:{port}/index.htm"));
    }
}
