using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TORDEVAN;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModuleType = TORDEVAN.ModuleType;

namespace dxrun;

public class DxRunModule : DXModule<DxRunConfig, DxRunConfigTask, DxRunConfigJson, DxRunConfigTaskJson>
{
    private readonly ServiceBackend _engine;

    protected override ModuleType DEFAULT_MODULETYPE => (ModuleType)100;
    protected override string DEFAULT_ADDINNAME => "dxrun";
    protected override string CSV_DEFAULT_CONTENT => "disable,name\n";
    protected override bool LicenseFree => true;
    protected override bool NoDataCsv => true;

    public DxRunModule(CommandLineOption _cmdline, ILogger<DxRunModule> _logger, IHostApplicationLifetime _appLifetime)
        : base(_cmdline, _logger, _appLifetime)
    {
        _engine = new ServiceBackend(_appLifetime);
    }

    // the project and config channels, plus the engine's failover topic when one is set.
    protected override HashSet<string> CUSTOMIZE_TOPICS
    {
        get
        {
            // A new set is built on every read, so a failover topic that becomes available after
            // start appears the next time the topics are read.
            var t = new HashSet<string> { "xda.json://+/dx-project/onproj/?", "xda.json://+/dx-config/oncfg/?" };
            var ft = _engine.FailoverSubTopic();
            if (!string.IsNullOrEmpty(ft)) t.Add(ft);
            return t;
        }
    }

    protected override void ProcessChange(List<TagData> data, string topicSrc, string topicDst)
    {
        // Empty or null batches are dropped before any routing.
        if (data == null || data.Count == 0) return;
        // failover signals go to the engine with the topic prefix in front of /dx-failover.
        if (topicDst == "dx-failover" || (topicSrc != null && topicSrc.Contains("/dx-failover")))
        {
            var pfx = topicSrc;
            // The prefix ends before the first /dx-failover, so "a/b/dx-failover/x" gives "a/b". A
            // null source stays null, and a source without the marker is passed whole.
            int fi = pfx?.IndexOf("/dx-failover", StringComparison.Ordinal) ?? -1;
            if (fi >= 0) pfx = pfx.Substring(0, fi);
            foreach (var td in data) _engine.OnFailoverSignal(pfx, td?.Value?.ToString());
            return;
        }
        // project and config channel messages are dispatched to the engine before the base handling.
        if (topicDst == "dx-project" || topicDst == "dx-config")
        {
            // "site/dx-config" gives "site"; a source without that suffix is passed unchanged.
            string pfx = (topicSrc != null && topicSrc.EndsWith("/" + topicDst)) ? topicSrc.Substring(0, topicSrc.Length - topicDst.Length - 1) : topicSrc;
            foreach (var td in data) _engine.OnChannelMessage(pfx, topicDst, td?.Value?.ToString());
            return;
        }
        base.ProcessChange(data, topicSrc, topicDst);
    }

    protected override bool StartTask(DxRunConfigTask task, CancellationToken token)
    {
        _engine.AttachTags(tags);
        _engine.RunEngine(token);
        return true;
    }
    protected override void StopTask() => _engine.SignalStop();

    protected override void OnMqttConnect()
    {
        // Base handling runs first. Engine errors are swallowed so they never escape the connect
        // callback.
        base.OnMqttConnect();
        // let the engine re-apply its state on (re)connect.
        try { _engine.OnBrokerConnected(); } catch { }
    }

    // subscribe only the custom topics.
    protected override bool ConnectionSetup(CancellationToken token)
    {
        // Set before calling the base setup so that the base setup sees it.
        tags.customTopicsOnly = true;
        return base.ConnectionSetup(token);
    }

    // On a detected config change, compare the `servers` block of the config file; when it differs,
    // the module is restarted so the engine binds the new broker set.
    protected override async Task ConfigChange(CancellationToken token)
    {
        // The baseline is read at start, so only later edits to servers cause a restart.
        string last = EngineServersHash();
        while (!token.IsCancellationRequested)
        {
            if (changeDetected)
            {
                // Cleared before the re-read, so a change flagged during the read is handled on
                // the next tick.
                changeDetected = false;
                string now = EngineServersHash();
                if (now != last)
                {
                    last = now;
                    status.LogInformation("dxrun: broker connection changed — restarting the engine.");
                    cmd = Command.Restart;
                }
            }
            // Cancellation ends the loop instead of throwing.
            try { await Task.Delay(TimeSpan.FromSeconds(1), token); } catch (OperationCanceledException) { break; }
        }
    }

    private string _lastServersHash = "";
    /// <summary>
    /// On a read or parse failure the previous value is returned, so a failed read alone never
    /// restarts the module.
    /// </summary>
    private string EngineServersHash()
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(cmdline.config));
            _lastServersHash = doc.RootElement.TryGetProperty("servers", out var servers)
                ? JsonSerializer.Serialize(servers)
                : "";
        }
        catch { /* unchanged on a read race; the next tick re-reads */ }
        return _lastServersHash;
    }
}
