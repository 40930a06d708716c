using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace dxrun;

/// <summary>The partner failover config.</summary>
public sealed class FailoverCfg
{
    public string mode { get; set; }   // "off" (or blank) disables failover
    public string partner { get; set; } // the partner instance id to watch
    public string role { get; set; }
    /// <summary>Interval (seconds) at which this instance publishes its state.</summary>
    public int heartbeatSec { get; set; } = 5;
    /// <summary>How long (seconds) without the partner before takeover.</summary>
    public int timeoutSec { get; set; } = 30;
    /// <summary>Base directory for the fence locks. Blank = the project directory.</summary>
    public string lockDir { get; set; }
    public bool IsOn => !string.IsNullOrWhiteSpace(mode) && !mode.Equals("off", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Split-brain fence: one exclusive lock file per module. A module runs only while its own process
/// holds the lock; the first to grab it wins. The OS releases the lock when the holding process exits.
/// </summary>
public sealed class FenceLock : IDisposable
{
    private FileStream _fs;
    public string Path { get; }

    private FenceLock(FileStream fs, string path) { _fs = fs; Path = path; }

    /// <summary>Try to take the exclusive lock (non-blocking). Success = we own the module;
    /// <c>null</c> = another live process already holds it (we stay passive).</summary>
    public static FenceLock TryAcquire(string lockPath)
    {
        if (string.IsNullOrWhiteSpace(lockPath)) return null;   // no lock target = can't fence; caller decides
        try
        {
            var dir = System.IO.Path.GetDirectoryName(lockPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var fs = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try
            {
                // best-effort diagnostic record (ignored by the lock itself)
                fs.SetLength(0);
                var b = Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("o"));
                fs.Write(b, 0, b.Length);
                fs.Flush();
            }
            catch { /* the lock matters, not the contents */ }
            return new FenceLock(fs, lockPath);
        }
        catch (IOException) { return null; }          // held by another live process
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>True when ANOTHER live process holds the lock (we are the passive one).</summary>
    public static bool IsHeldByOther(string lockPath)
    {
        var lk = TryAcquire(lockPath);
        if (lk is null) return true;
        lk.Dispose();
        return false;
    }

    /// <summary>Release the lock; the lock file stays in place.</summary>
    public void Dispose()
    {
        try { _fs?.Dispose(); } catch { }
        _fs = null;
    }
}

/// <summary>
/// Cooperative two-instance failover. When the partner is gone (failure signal, or silence past the
/// timeout), this instance takes over by launching the partner's modules, each under a fence lock;
/// when ownership is returned, the takeover locks are released.
/// </summary>
public sealed class FailoverManager : IDisposable
{
    private readonly FailoverCfg _cfg;
    private readonly string _hostId;
    private readonly Action _publishState;                // publish our own failover state (heartbeat + takeover)
    private readonly Func<string, string> _resolveDir;    // project name -> its project directory
    private readonly Func<string, string, string, bool> _installStart; // (project, dir, module) -> started
    private readonly Action<string> _log;

    private System.Threading.Timer _heartbeat, _detect;
    private volatile bool _partnerDead;                    // we have taken over
    private long _partnerLastSeenTicks;
    private volatile bool _partnerEverSeen;                // start the timeout only after the partner is first observed
    private readonly ConcurrentDictionary<string, PartnerModule> _partnerModules = new();
    private readonly ConcurrentDictionary<string, string> _foreignLeases = new(); // module key -> lease holder host id
    private readonly ConcurrentDictionary<string, FenceLock> _held = new();
    private readonly HashSet<string> _takenOver = new();   // module keys we are running for the partner
    private readonly object _lock = new();

    public FailoverManager(FailoverCfg cfg, string hostId, Action publishState,
        Func<string, string> resolveDir, Func<string, string, string, bool> installStart, Action<string> log)
    {
        _cfg = cfg; _hostId = hostId; _publishState = publishState;
        _resolveDir = resolveDir; _installStart = installStart;
        _log = log ?? (_ => { });
    }

    public bool IsOn => _cfg != null && _cfg.IsOn;

    /// <summary>Start the heartbeat (publish our own state so the partner sees us alive) and the detection timer.</summary>
    public void Start()
    {
        if (!IsOn) return;
        _partnerLastSeenTicks = DateTime.UtcNow.Ticks;
        int hb = Math.Max(1, _cfg.heartbeatSec);
        _heartbeat = new System.Threading.Timer(_ => Safe(() => _publishState?.Invoke()), null, TimeSpan.Zero, TimeSpan.FromSeconds(hb));
        _detect = new System.Threading.Timer(_ => Safe(DetectTick), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        _log($"failover armed: watching partner '{_cfg.partner}', heartbeat {hb}s, timeout {_cfg.timeoutSec}s.");
    }

    /// <summary>The partner is alive: refresh its last-seen time. The first sighting arms the timeout.</summary>
    public void OnPartnerAlive()
    {
        // log the first observation only, not every heartbeat.
        if (!_partnerEverSeen) _log($"failover: partner '{_cfg.partner}' is up — watching.");
        _partnerEverSeen = true;
        Interlocked.Exchange(ref _partnerLastSeenTicks, DateTime.UtcNow.Ticks);
        _partnerDead = false;
    }

    /// <summary>The partner signalled failure — take over immediately instead of waiting for the timeout.</summary>
    public void OnPartnerFail()
    {
        if (!IsOn) return;
        _log($"failover: partner '{_cfg.partner}' LWT — taking over.");
        TriggerTakeover();
    }

    /// <summary>Replace the partner's module list. Entries with an empty project or module are ignored.</summary>
    public void SetPartnerModules(System.Collections.Generic.IEnumerable<PartnerModule> modules)
    {
        if (modules == null) return;
        _partnerModules.Clear();
        foreach (var m in modules)
            if (m != null && !string.IsNullOrWhiteSpace(m.Project) && !string.IsNullOrWhiteSpace(m.ModuleJson))
                _partnerModules[Key(m.Project, m.ModuleJson)] = m;
    }

    /// <summary>Record which host holds a module's lease; a blank owner clears it, our own host id is ignored.</summary>
    public void OnLease(string project, string moduleJson, string ownerHostId)
    {
        var key = Key(project, moduleJson);
        if (string.IsNullOrWhiteSpace(ownerHostId)) { _foreignLeases.TryRemove(key, out _); return; }
        if (!ownerHostId.Equals(_hostId, StringComparison.Ordinal)) _foreignLeases[key] = ownerHostId;
    }

    /// <summary>Split-brain fence for a module run. Returns true if this dxrun may RUN the module
    /// (it now holds the exclusive lock file). <paramref name="takeover"/> records the lock as a
    /// takeover so it is released when ownership is returned. When failover is off this is a
    /// no-op that allows the run.</summary>
    public bool HoldModuleLock(string project, string moduleJson, bool takeover = false)
    {
        if (!IsOn) return true;
        var key = Key(project, moduleJson);
        lock (_lock)
        {
            if (_held.ContainsKey(key)) { if (takeover) _takenOver.Add(key); return true; }
            var lk = FenceLock.TryAcquire(LockPath(project, moduleJson));
            if (lk == null) return false;        // held by another live process — stay passive
            _held[key] = lk;
            if (takeover) _takenOver.Add(key);
            return true;
        }
    }

    /// <summary>Release the fence lock for a module.</summary>
    public void ReleaseModuleLock(string project, string moduleJson)
    {
        var key = Key(project, moduleJson);
        lock (_lock)
        {
            if (_held.TryRemove(key, out var lk)) { try { lk.Dispose(); } catch { } }
            _takenOver.Remove(key);
        }
    }

    // ---------------------------------------------------------------- detection + takeover

    private void DetectTick()
    {
        if (!IsOn || _partnerDead || !_partnerEverSeen) return;   // only watch once observed; then take over on silence
        double sec = (DateTime.UtcNow.Ticks - Interlocked.Read(ref _partnerLastSeenTicks)) / (double)TimeSpan.TicksPerSecond;
        if (sec > Math.Max(2, _cfg.timeoutSec))
        {
            _log($"failover: partner '{_cfg.partner}' stale {sec:0}s > {_cfg.timeoutSec}s — taking over.");
            TriggerTakeover();
        }
    }

    /// <summary>Takeover: the partner is gone, so this dxrun launches each of the partner's modules whose
    /// fence lock it can take; a module still locked elsewhere is left alone.</summary>
    private void TriggerTakeover()
    {
        lock (_lock)
        {
            if (_partnerDead) return;
            _partnerDead = true;
            foreach (var m in _partnerModules.Values)
            {
                var key = Key(m.Project, m.ModuleJson);
                if (_held.ContainsKey(key)) continue;                       // already running under a held lock
                if (!HoldModuleLock(m.Project, m.ModuleJson, takeover: true))
                { _log($"failover: '{m.ModuleJson}' ({m.Project}) still locked by its box — NOT taking over (no double-run)."); continue; }
                bool ok = false;
                try
                {
                    var dir = _resolveDir?.Invoke(m.Project);
                    if (!string.IsNullOrEmpty(dir)) ok = _installStart?.Invoke(m.Project, dir, m.ModuleJson) ?? false;
                }
                catch (Exception e) { _log($"failover launch '{m.ModuleJson}': {e.Message}"); }
                if (ok) _log($"failover: took over '{m.ModuleJson}' ({m.Project}).");
                else { ReleaseModuleLock(m.Project, m.ModuleJson); _log($"failover: launch of '{m.ModuleJson}' failed — released fence."); }
            }
        }
        Safe(() => _publishState?.Invoke());
    }

    /// <summary>The modules this dxrun runs for the partner, as (project, module) pairs.
    /// Empty when no takeover is active.</summary>
    public System.Collections.Generic.List<string[]> OwnedModules()
    {
        var set = new System.Collections.Generic.List<string[]>();
        lock (_lock)
            foreach (var key in _takenOver)
            {
                var (proj, json) = Unkey(key);
                set.Add(new[] { proj, json });
            }
        return set;
    }

    /// <summary>Return ownership to the partner: release every takeover lock, reset the partner state
    /// and publish our own state.</summary>
    public void ReturnOwnership()
    {
        lock (_lock)
        {
            foreach (var key in _takenOver.ToList())
                if (_held.TryRemove(key, out var lk)) { try { lk.Dispose(); } catch { } }
            _takenOver.Clear();
            _partnerDead = false;
            Interlocked.Exchange(ref _partnerLastSeenTicks, DateTime.UtcNow.Ticks);
            _log("failover: ownership returned — takeover locks released.");
        }
        Safe(() => _publishState?.Invoke());
    }

    // ---------------------------------------------------------------- helpers

    private string LockPath(string project, string moduleJson)
    {
        var dir = string.IsNullOrWhiteSpace(_cfg.lockDir) ? (_resolveDir?.Invoke(project) ?? project) : _cfg.lockDir;
        return System.IO.Path.Combine(dir, ".dxlock", moduleJson + ".lock");
    }
    private static string Key(string project, string json) => project + "|" + json;
    private static (string Project, string Json) Unkey(string k) { var i = k.IndexOf('|'); return i < 0 ? (k, "") : (k.Substring(0, i), k.Substring(i + 1)); }

    private void Safe(Action a) { try { a(); } catch (Exception e) { _log("failover: " + e.Message); } }

    public void Dispose()
    {
        try { _heartbeat?.Dispose(); } catch { }
        try { _detect?.Dispose(); } catch { }
        foreach (var lk in _held) { try { lk.Value.Dispose(); } catch { } }   // release on shutdown
        _held.Clear(); lock (_lock) _takenOver.Clear();
    }
}

/// <summary>One partner module = its project + the module's own config file.</summary>
public sealed class PartnerModule
{
    public string Project { get; set; }       // project folder/package name
    public string ModuleJson { get; set; }    // the module's config file
    public string ModuleName { get; set; }    // the module's name
}
