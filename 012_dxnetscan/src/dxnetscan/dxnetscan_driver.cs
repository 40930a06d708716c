/*
 * Measures host reachability for each configured task and publishes one tag per host. Each entry
 * is either ICMP-pinged or TCP-connected, chosen by whether its url parses as host:port. StartTask
 * rejects tasks without hosts and otherwise hands ScanAllHosts to the base trigger mechanism. Each
 * scan probes all hosts concurrently, records elapsed milliseconds, and sets task status from the
 * combined result. Failure logging is deduplicated through a shared set of host names.
 */
namespace dxnetscan {

  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Net.NetworkInformation;
  using System.Net.Sockets;
  using System.Threading;
  using System.Threading.Tasks;
  using TORDEVAN;
  using Microsoft.Extensions.Logging;

  /// <summary>
  /// Network Scanner Driver.
  /// Periodically scans hosts defined in dxnetscan.csv and reports elapsed milliseconds per entry.
  /// URL field accepts three forms:
  ///   - bare IP or hostname ("192.168.1.1") → ICMP ping
  ///   - host:port ("example.com:5060")      → TCP connect
  ///   - bracket IPv6 ("[::1]:8080")           → TCP connect
  /// Unreachable hosts return value 0.
  /// Consecutive errors per host are suppressed: error is logged only on the first failure
  /// and resets when the host recovers.
  /// </summary>
  public class NetScan : DXDriver<NetscanConfig, NetscanConfigTask, NetscanConfigJson, NetscanConfigTaskJson> {
    protected override ModuleType DEFAULT_MODULETYPE => ModuleType.DIAL;
    protected override string DEFAULT_ADDINNAME => "Network Scanner";

    protected override string CSV_DEFAULT_CONTENT => "disable,name,description,url\n";

    /// <summary>
    /// Shared by every task of this driver and mutated from concurrent scans, hence the locks;
    /// entries are keyed by data.name, so two rows with the same name share one suppression state.
    /// </summary>
    readonly HashSet<string> _failedHosts = new();
    public NetScan(CommandLineOption _cmdline, ILogger<NetScan> _logger, Microsoft.Extensions.Hosting.IHostApplicationLifetime _appLifetime)
      : base(_cmdline, _logger, _appLifetime) { }

    protected override void IOBuilder(object client, NetscanConfigTask task, CancellationToken token) {
      base.TriggerTaskAsync(task, token, () => ScanAllHosts(task, token));
    }

    protected override bool StartTask(NetscanConfigTask x, CancellationToken token) {
      // A task with no data rows is never started, so it never publishes tags.
      if (x.dataVal is null || !x.dataVal.Any()) {
        status.LogWarning("No hosts configured for task " + x.id + ".");
        return false;
      }
      status.LogSuccess($"Loaded Network Scanner task {x.id} with {x.dataVal.Count} host(s), timeout={x.timeout}ms.");
      IOBuilder(null, x, token);
      return true;
    }

    protected override void StopDevices() { }

    /// <summary>
    /// Scan all configured hosts in parallel and update per-task tags.
    /// Task status reflects whether all hosts are reachable.
    /// </summary>
    private async Task ScanAllHosts(NetscanConfigTask task, CancellationToken token) {
      if (token.IsCancellationRequested) return;

      // Rows with a blank url get no probe, no tag and no vote in the task status; if every url is
      // blank, the result list is empty and All returns true.
      var scanTasks = task.dataVal
        .Where(data => !string.IsNullOrWhiteSpace(data.url))
        .Select(data => ScanSingleHost(data, task, token))
        .ToList();

      var results = await Task.WhenAll(scanTasks);
      // A single unreachable host marks the whole task as failed.
      bool allReachable = results.All(r => r);
      SetTaskStatus(task, allReachable);
    }

    private async Task<bool> ScanSingleHost(
      NetscanConfigData data, NetscanConfigTask task, CancellationToken token) {
      var (value, error) = await ScanHost(data.url, task.timeout, token);
      if (value == 0 && error != null) {
        bool firstFailure;
        // HashSet.Add returns true only when the name was absent, so only the first failure in a
        // streak is logged; a later success removes the name and re-arms logging.
        lock (_failedHosts) firstFailure = _failedHosts.Add(data.name);
        if (firstFailure)
          status.LogError($"{data.name} ({data.url}): {error}");
      } else {
        lock (_failedHosts) _failedHosts.Remove(data.name);
      }
      // The tag is written on success and failure alike, and failures publish 0.
      SetTag(new TagData(data.name, DateTime.Now, value), null, task.uniqueTaskId);
      // The probes return at least 1 on success, so value > 0 identifies a reachable host.
      return value > 0;
    }

    private async Task<(long value, string error)> ScanHost(string url, int timeout, CancellationToken token) {
      // On a false return, host is still set (brackets stripped for "[::1]"), so the ping fallback
      // gets a usable name.
      if (TryParseHostPort(url, out var host, out int port))
        return await ScanTcp(host, port, timeout, token);
      return await ScanPing(host, timeout);
    }

    /// <summary>Parse "host:port" or "[ipv6]:port". Returns false for bare IP/hostname.</summary>
    private static bool TryParseHostPort(string url, out string host, out int port) {
      port = 0;
      host = url;
      if (string.IsNullOrWhiteSpace(url)) return false;

      if (url.StartsWith("[")) {
        // [2001:db8::1]:8080
        int bracket = url.IndexOf(']');
        if (bracket > 0) {
          // For "[2001:db8::1]:8080" the bracket sits at index 12, so host becomes "2001:db8::1"
          // and port parses from "8080".
          host = url.Substring(1, bracket - 1);
          if (bracket + 1 < url.Length && url[bracket + 1] == ':' && int.TryParse(url.Substring(bracket + 2), out port))
            return true;
        }
        return false;
      }

      // IPv4:port or hostname:port — only one colon, port must follow
      int colonCount = url.Count(c => c == ':');
      // A string like "fe80::1" has several colons, so it is treated as a bare address to ping
      // rather than being split at the last colon.
      if (colonCount > 1) { host = url; return false; }  // bare IPv6 without brackets — treat as host
      if (colonCount == 1) {
        int colon = url.LastIndexOf(':');
        // "example.com:5060" yields port 5060; "host:abc" or "host:0" fails here and falls through
        // to ping with the full string as host.
        if (int.TryParse(url.Substring(colon + 1), out port) && port > 0 && port <= 65535) {
          host = url.Substring(0, colon);
          return true;
        }
      }
      host = url;
      return false;
    }

    private static async Task<(long value, string error)> ScanPing(string host, int timeout) {
      using var ping = new Ping();
      try {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var reply = await ping.SendPingAsync(host, timeout);
        sw.Stop();
        if (reply.Status == IPStatus.Success) {
          // Prefers the reply's own round-trip time and falls back to the stopwatch when that
          // reads 0; the result is clamped to 1 so a fast reply is never confused with failure.
          long us = reply.RoundtripTime > 0 ? reply.RoundtripTime : sw.ElapsedMilliseconds;
          return (us > 0 ? us : 1, null);
        }
        return (0, $"ICMP {reply.Status}");
      } catch (Exception e) {
        return (0, e.InnerException?.Message ?? e.Message);
      }
    }

    private static async Task<(long value, string error)> ScanTcp(
      string host, int port, int timeout, CancellationToken token) {

      var sw = System.Diagnostics.Stopwatch.StartNew();
      try {
        using var client = new TcpClient();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source ends the connect on either driver cancellation or the timeout, and
        // both surface as an exception that returns value 0.
        cts.CancelAfter(timeout);
        await client.ConnectAsync(host, port, cts.Token);
        sw.Stop();
        // Sub-millisecond connects are reported as 1 so that 0 keeps meaning unreachable.
        long us = sw.ElapsedMilliseconds > 0 ? sw.ElapsedMilliseconds : 1;
        return (us, null);
      } catch (Exception e) {
        return (0, e.InnerException?.Message ?? e.Message);
      }
    }
  }
}
