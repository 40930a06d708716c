using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.BACnet;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TORDEVAN;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace quaneno
{
    /// <summary>
    /// A BACnet driver: IP tasks share pooled clients keyed by bind address, and each MS/TP task
    /// owns the client for its serial port. Per-device state is keyed by task id.
    /// </summary>
    class BacnetIP : DXDriver<BacnetConfig, BacnetConfigTask, BacnetConfigJson, BacnetConfigTaskJson>
    {
        // ===== Global configs =====
        protected override ModuleType        DEFAULT_MODULETYPE     => ModuleType.MODULE_BACNET;
        protected override String            DEFAULT_ADDINNAME      => "Bacnet/IP";
        protected override bool              ExclusiveResourceRestart => true;
        protected override String            CSV_DEFAULT_CONTENT    => "disable,name,description,objectType,address,type,length,default,scale,property,index\n";

        // ===== Per-instance device state =====
        // Key: (taskId, deviceInstance) — each task owns its set.
        private ConcurrentDictionary<(string taskId, uint deviceId), BacnetAddress> bacnetAddr_list = new();

        // Subscriber process id -> tag name, used to route COV notifications.
        private ConcurrentDictionary<uint, string> tagLocater = new();
        private ConcurrentDictionary<string, BacnetApplicationTags> tagApplication = new();
        private ConcurrentDictionary<(string taskId, BacnetAddress addr), byte>
            SubscriptionList = new();

        // ===== IP + MS/TP path: BacnetClient pool =====
        // Tasks resolving to the same key share a BacnetClient (and its socket or port):
        //   "ip:<bindIp>" for IP transport (empty bindIp = bind to all interfaces)
        //   "mstp:<port>" for MS/TP serial transport (one port per task — can't share)
        private ConcurrentDictionary<string, BacnetClient> bacnetList = new();

        // UDP client creation is check-then-act in two places: the new-port try and the
        // exclusive->shared fallback. Two tasks on the same NIC can hit either concurrently.
        private readonly object _clientCreateLock = new object();

        // WritePriority lives on the shared client, so set, write and reset happen as one step.
        private readonly object _writePriorityLock = new object();

        // URLs whose IP was not bindable once, so a bad url is warned once rather than on every resolve.
        private readonly ConcurrentDictionary<string, byte> _warnedBindUrls = new();

        // Serial ports claimed by MS/TP tasks this session, keyed by normalized port name;
        // value is the claiming task id so the second claimant can be named. Two tasks on one COM
        // port would interleave the raw byte stream with no detection, so the second one is
        // refused and logs an error instead.
        private ConcurrentDictionary<string, string> usedSerialPorts = new();

        // Subscriber process identifiers handed out for COV subscriptions.
        private int subscribedTags;

        private const int STARTUP_DELAY_MS = 2000;
        private const int READ_RETRY_COUNT = 3; // ReadPropertyRequest attempts before giving up

        // Monotonic, so invoke ids are distinct across concurrent overlapping requests.
        // Zero means "no invoke id", so the 256-value cycle skips it.
        private int _invokeSeq;
        // ================================================================
        public BacnetIP(CommandLineOption _cmdline, ILogger<BacnetIP> _logger, IHostApplicationLifetime _appLifetime)
            : base(_cmdline, _logger, _appLifetime)
        {
        }

        protected override void IOBuilder(
            dynamic client,      // BacnetClient
            BacnetConfigTask   task,             // task — keys state by task.id
            CancellationToken  token)
        {
            BacnetClient comm = client;

            TriggerTask(task, token, () =>
            {
                // has this task's device been discovered?
                if (!bacnetAddr_list.ContainsKey((task.id, task.deviceId)))
                {
                    // broadcast again until found
                    comm.WhoIs();
                }
                else
                {
                    // task.subscription is read every cycle, so clearing it in AddSubcription, or
                    // forcing it off for MS/TP, switches the task to ManualRead.
                    if (task.subscription)
                        AddSubcription(comm, task);
                    else
                        ManualRead(comm, task);

                    // Live read of the non-Present_Value points.
                    PollProperties(comm, task);
                }
            });

            // WriteProcess: per-task write handler; writes the tags named in the received dict.
            WriteProcess(task, token, (Dictionary<string, dynamic> name2val) =>
            {
                WriteTag(comm, task, name2val);
            });
        }

        protected override bool StartTask(BacnetConfigTask task, CancellationToken token)
        {
            try
            {
                // An empty url is treated as IP and binds all interfaces.
                bool isSerial = !string.IsNullOrWhiteSpace(task.url) && IsSerialPort(task.url);

                // give the remote some time to respond
                token.WaitHandle.WaitOne(STARTUP_DELAY_MS);

                BacnetClient bacnet;
                if (isSerial)
                {
                    string portKey = task.url.Trim().ToUpperInvariant();
                    // TryAdd claims the port atomically. The key is trimmed and upper-cased, so
                    // "com3" and " COM3" collide.
                    if (!usedSerialPorts.TryAdd(portKey, task.id))
                    {
                        status.LogError($"Serial port {task.url} is already in use by task '{usedSerialPorts[portKey]}'. MS/TP tasks cannot share a COM port; task '{task.id}' will not start.");
                        return false;
                    }
                    if (task.master > task.max)
                        status.LogWarning($"MS/TP master {task.master} exceeds max {task.max} on task '{task.id}'; this node may be excluded from the token ring.");
                    // In an unchecked context, the byte casts keep only the low 8 bits; for
                    // example, max 300 becomes 44.
                    bacnet = new BacnetClient(new BacnetMstpProtocolTransport(
                        task.url, task.baudRate, (short)task.master, (byte)task.max, (byte)task.batch));
                    bacnet.Retries = task.retry;
                    // Example: a watchdog of 1000 gives a 3000 ms timeout, while 5000 stays 5000.
                    bacnet.Timeout = task.watchdog < 3000 ? 3000 : task.watchdog;

                    // force manual
                    task.subscription = false;

                    // per-client handler closes over task
                    bacnet.OnIam += (sender, adr, deviceId, maxApdu, segmentation, vendorId) =>
                        handler_OnIam(task, adr, deviceId);

                    // Subscription COV notifications land here.
                    bacnet.OnCOVNotification += OnCOVNotification;
                    bacnet.Start();

                    // discover the devices
                    bacnet.WhoIs();
                    // Registered under its port key so that StopDevices disposes it with the IP
                    // clients.
                    bacnetList.TryAdd("mstp:" + portKey, bacnet);
                }
                else
                {
                    bacnet = GetOrCreateIpClient(task);
                    if (bacnet == null) return false;
                }

                IOBuilder(bacnet, task, token);
            }
            catch (Exception ex)
            {
                status.LogException(ex);
                return false;
            }
            return true;
        }

        // =====================================================
        //  IP client pool — keyed by bind address
        //  empty bind address -> all interfaces (one shared socket)
        //  NIC address        -> per-NIC socket
        // =====================================================
        private BacnetClient GetOrCreateIpClient(BacnetConfigTask task)
        {
            string bindIp = ResolveBindIp(task);
            string key = "ip:" + bindIp;

            if (bacnetList.TryGetValue(key, out var existing))
                return existing;

            // One socket per distinct interface address (47808 each).
            lock (_clientCreateLock)
            {
                // Checked again inside the lock, because another task may have created this client
                // between the unlocked lookup and acquiring the lock.
                if (bacnetList.TryGetValue(key, out existing))
                    return existing;

                var tasksOnThisIp = config.task
                    .Where(t => !IsSerialPort(t.url) && ResolveBindIp(t) == bindIp)
                    .ToList();
                // One client carries one Retries/Timeout, so both are sized to the largest among
                // all tasks sharing this bind address. For example, watchdogs of 500 and 2000 give
                // 2000, and if every watchdog is below 1000 the floor of 1000 applies.
                int  retries   = Math.Max(1,    tasksOnThisIp.Max(t => t.retry));
                int  timeout   = Math.Max(1000, tasksOnThisIp.Max(t => t.watchdog));
                // Exclusive bind is tried first. A SocketException makes StartIpClient return
                // null, and the same interface is then tried in shared mode.
                var client = StartIpClient(bindIp, key, retries, timeout, useExclusivePort: true)
                          ?? StartIpClient(bindIp, key, retries, timeout, useExclusivePort: false);  // port busy — shared mode

                if (client == null)
                    status.LogError("BACnet/IP could not bind port 0xBAC0 on interface '" +
                                    (bindIp.Length == 0 ? "all" : bindIp) +
                                    "'; tasks on this interface will not communicate.");

                return client;
            }
        }

        /// <summary>
        /// A task url may carry a local NIC address to bind (not a port-only value). Must be
        /// an actual local interface address: a loopback or foreign address parses fine but
        /// no datagram ever arrives. An unusable explicit bind IP falls back to binding all
        /// interfaces, with a one-shot warning per url.
        /// </summary>
        private string ResolveBindIp(BacnetConfigTask task)
        {
            // "47808" and "0xBAC0" are the same port in decimal and hex and mean no bind address.
            // The comparison is exact, so any other spelling goes through address parsing.
            if (!string.IsNullOrWhiteSpace(task.url)
                && !task.url.Equals("47808")
                && !task.url.Equals("0xBAC0"))
            {
                Common.ReadServerSetting(task.url, out string ip, out int _, 3881);
                if (IsUsableLocalInterface(ip))
                    return ip;

                // TryAdd succeeds only on the first attempt per url. StopDevices does not clear
                // this set, so the warning is not repeated after a restart.
                if (_warnedBindUrls.TryAdd(task.url, 0))
                    status.LogWarning($"BACnet/IP url '{task.url}' on task '{task.id}' is not a usable local interface address (loopback, or not a NIC on this machine); binding to all interfaces instead. Use this machine's NIC IP on the BACnet network, or just \"47808\".");
            }
            return "";
        }

        private BacnetClient StartIpClient(string bindIp, string key, int retries, int timeout, bool useExclusivePort)
        {
            BacnetClient bacnet = null;
            try
            {
                // 1472 = 1500 MTU - 28 (20 IP + 8 UDP): the largest payload a standard ethernet link
                // carries unfragmented.
                bacnet = new BacnetClient(new BacnetIpUdpProtocolTransport(
                    47808, useExclusivePort, false, 1472, bindIp));
                bacnet.Retries = retries;
                bacnet.Timeout = timeout;

                bacnet.OnIam += (sender, adr, deviceId, maxApdu, segmentation, vendorId) =>
                    handler_OnIam_IpShared(key, adr, deviceId);

                bacnet.OnCOVNotification += OnCOVNotification;
                bacnet.Start();
                bacnet.WhoIs();
                // Registered before returning, so later tasks on this interface reuse the client.
                bacnetList.TryAdd(key, bacnet);
                status.LogInformation($"BACnet/IP bound to 0xBAC0 on interface '{(bindIp.Length == 0 ? "all" : bindIp)}' in {(useExclusivePort ? "exclusive" : "shared")} mode.");
                return bacnet;
            }
            catch (SocketException)
            {
                // The partly started client is disposed so the failed attempt does not hold the
                // socket. Errors from Dispose are swallowed so null still reaches the shared-mode
                // fallback.
                try { bacnet?.Dispose(); } catch { }
                return null;
            }
        }

        protected override void StopDevices()
        {
            status.LogInformation("Stopping Bacnet/IP(s)...");
            // Each Dispose is wrapped separately so that one failure does not stop the remaining
            // clients from being disposed.
            foreach (var b in bacnetList.Values)
            {
                try { b.Dispose(); }
                catch (Exception ex) { status.LogException(ex); }
            }
            bacnetList.Clear();
            bacnetAddr_list.Clear();
            tagLocater.Clear();
            tagApplication.Clear();
            SubscriptionList.Clear();
            // Releasing the port claims lets the same ports be claimed again after a restart.
            usedSerialPorts.Clear();
            subscribedTags = 0;
        }

        // MS/TP serial detection: Linux tty devices (ttyS, ttyUSB, ttyAMA) or a Windows
        // COMn port name, optionally with the \\.\ device prefix.
        private static bool IsSerialPort(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            // The tty checks match anywhere in the url, ignoring case; for example,
            // "/dev/ttyUSB0".
            if (url.Contains("ttyS",   StringComparison.InvariantCultureIgnoreCase)) return true;
            if (url.Contains("ttyUSB", StringComparison.InvariantCultureIgnoreCase)) return true;
            if (url.Contains("ttyAMA", StringComparison.InvariantCultureIgnoreCase)) return true;
            // Only "COM" followed by at least one digit matches: "COM12" is true, while "COM" and
            // "COMX" are false.
            string c = url.StartsWith(@"\\.\") ? url.Substring(4) : url;
            return c.Length > 3 && c.StartsWith("COM", StringComparison.InvariantCultureIgnoreCase)
                   && c.Substring(3).All(char.IsDigit);
        }

        // True only for an address that is actually configured on a local NIC (v4 or v6).
        private static bool IsUsableLocalInterface(string ip)
        {
            if (!IPAddress.TryParse(ip, out var addr)) return false;
            if (IPAddress.IsLoopback(addr)) return false;
            try
            {
                // Only addresses that the host name resolves to count as local. Any resolution
                // exception also falls back to binding all interfaces.
                return Dns.GetHostAddresses(Dns.GetHostName()).Any(a => a.Equals(addr));
            }
            catch { return false; }
        }

        private void handler_OnIam(BacnetConfigTask task, BacnetAddress adr, uint device_id)
        {
            // Only claim IAms that belong to this task's device. Without this, tasks
            // sharing a NIC would race on first-IAm-wins and monitor someone else's device.
            if (device_id != task.deviceId) return;

            // TryAdd keeps the first address seen. Later IAms for the same task and device do not
            // update it until StopDevices clears the map.
            if (bacnetAddr_list.TryAdd((task.id, device_id), adr))
                status.LogInformation($"[{task.id}] Received address {adr} with device id {device_id}");
        }

        // Shared client: one IAm must populate EVERY task using that client for that device id
        // (two devices with equal numeric ids on different NICs are distinct BACnet objects).
        private void handler_OnIam_IpShared(string clientKey, BacnetAddress adr, uint device_id)
        {
            // Tasks are matched by the client key that delivered the IAm. A device seen on one
            // NIC's socket is therefore never assigned to tasks bound to another NIC, even with an
            // equal device id.
            var tasks = config.task
                .Where(t => !IsSerialPort(t.url) && t.deviceId == device_id && "ip:" + ResolveBindIp(t) == clientKey);

            foreach (var t in tasks)
                if (bacnetAddr_list.TryAdd((t.id, device_id), adr))
                    status.LogInformation($"[{t.id}] Received address {adr} with device id {device_id}");
        }

        // Looks up the tag by subscriber process id and publishes its Present_Value;
        // confirmed notifications are acknowledged.
        private void OnCOVNotification(BacnetClient sender,
            BacnetAddress adr,
            byte invoke_id,
            uint subscriberProcessIdentifier,
            BacnetObjectId initiatingDeviceIdentifier,
            BacnetObjectId monitoredObjectIdentifier,
            uint timeRemaining,
            bool need_confirm,
            ICollection<BacnetPropertyValue> values,
            BacnetMaxSegments max_segments)
        {
            if (tagLocater.TryGetValue(subscriberProcessIdentifier, out string tagname))
            {
                foreach (BacnetPropertyValue value in values)
                {
                    // Only Present_Value entries in a notification are published; other properties
                    // in the same notification are ignored.
                    if (value.property.propertyIdentifier.Equals((uint)BacnetPropertyIds.PROP_PRESENT_VALUE))
                        ReadTag(tagname, value.value);
                }
            }

            // The acknowledgement is sent whether or not the subscriber id maps to a known tag.
            if (need_confirm)
                sender.SimpleAckResponse(adr, BacnetConfirmedServices.SERVICE_CONFIRMED_COV_NOTIFICATION, invoke_id);
        }

        private void AddDeviceToFile(BacnetClient comm, string taskId, uint device_id)
        {
            BacnetAddress adr = bacnetAddr_list[(taskId, device_id)];

            IList<BacnetValue> value;
            // All device attributes
            if (!comm.ReadPropertyRequest(adr, new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, device_id), BacnetPropertyIds.PROP_OBJECT_LIST, out value))
            {
                System.Diagnostics.Trace.TraceWarning("Didn't get response from 'Object List'");
                value = null;
            }

            foreach (BacnetValue v in value)
            {
                try
                {
                    if (v.Value is BacnetObjectId id)
                    {
                        BacnetPropertyReference[] references = { new BacnetPropertyReference((uint)BacnetPropertyIds.PROP_ALL, uint.MaxValue) };
                        comm.ReadPropertyMultipleRequest(adr, id, references, out IList<BacnetReadAccessResult> _);
                    }
                }
                catch { }
            }
        }

        // Subscribes COV for the task's Present_Value tags, once per task and device address.
        private void AddSubcription(BacnetClient comm, BacnetConfigTask device)
        {
            if (!bacnetAddr_list.TryGetValue((device.id, device.deviceId), out BacnetAddress adr))
                return; // not discovered yet — WhoIs again next cycle

            // A task/address pair is recorded only when every tag subscribed. A partial failure
            // leaves it unrecorded, and the cleared subscription flag moves the task to ManualRead
            // on the next cycle.
            if (SubscriptionList.ContainsKey((device.id, adr)))
                return;

            // Track subscription success at task scope.
            bool all_ok = true;
            foreach (BacnetConfigData tag in device.dataVal.Where(x => x.property == (uint)BacnetPropertyIds.PROP_PRESENT_VALUE))
            {
                try
                {
                    BacnetObjectId oid = new((BacnetObjectTypes)tag.objectType, tag.address);
                    // The subscriber process id comes from a driver-wide counter, so ids are
                    // unique across tasks. StopDevices resets it to 0, so the first id after a
                    // restart is 1.
                    uint invokeId = (uint)System.Threading.Interlocked.Increment(ref subscribedTags);
                    tagLocater.TryAdd(invokeId, tag.name);

                    bool subscribed = comm.SubscribeCOVRequest(adr, oid, invokeId,
                        false, false, 0, NextInvokeId());
                    status.LogDebug($"tag {tag.name} with address {tag.address} Subscribed status: {subscribed}");
                    if (!subscribed)
                    {
                        all_ok = false;
                        device.subscription = false;
                    }
                }
                catch (Exception ex)
                {
                    all_ok = false;
                    status.LogDebug($"Failed to subcribe to tag. {ex}");
                    device.subscription = false;
                }
            }

            if (all_ok)
            {
                status.LogSuccess($"Successfully subscribe tags for device {device.deviceId} for address {adr}");
                SubscriptionList.TryAdd((device.id, adr), 0x00);
            }
        }

        // Independent of the BacnetClient's invoke-id allocation so invoke ids stay distinct.
        private byte NextInvokeId()
        {
            byte n;
            // The counter is masked to a byte, so the ids cycle 1..255. After 255 the next
            // increment gives 256 & 0xFF = 0, which is skipped, so the sequence runs 255, 1, 2.
            // When the int wraps to int.MinValue the masked value is also 0 and is skipped the
            // same way.
            do { n = (byte)(System.Threading.Interlocked.Increment(ref _invokeSeq) & 0xFF); }
            while (n == 0);
            return n;
        }

        // A failed exchange is retried a few times with distinct invoke ids, and a no-response
        // outcome is logged as what it is rather than handed to the caller as a null value.
        private bool TryReadProperty(BacnetClient comm, BacnetAddress addr, BacnetObjectId objectId,
            BacnetPropertyIds property, string what, out IList<BacnetValue> value)
        {
            string reason = null;
            // Up to READ_RETRY_COUNT attempts, each with a fresh invoke id. Only the last
            // failure's reason is logged.
            for (int attempt = 1; attempt <= READ_RETRY_COUNT; attempt++)
            {
                try
                {
                    // A successful call that still yields a null value is counted as a failed
                    // attempt.
                    if (comm.ReadPropertyRequest(addr, objectId, property, out value, NextInvokeId()) && value != null)
                        return true;
                    reason = "no response from the device (timeout), or the object/property is not supported.";
                }
                catch (Exception ex) { reason = ex.Message; }
            }

            value = null;
            status.LogError($"Failed to read {what} after {READ_RETRY_COUNT} attempts: {reason}");
            return false;
        }

        // Per-task dataVal carries only that task's tags.
        private void ManualRead(BacnetClient comm, BacnetConfigTask device)
        {
            foreach (BacnetConfigData tag in device.dataVal.Where(x => x.property == (uint)BacnetPropertyIds.PROP_PRESENT_VALUE))
            {
                // If the device is not yet discovered, every tag is skipped in this cycle.
                if (!bacnetAddr_list.TryGetValue((device.id, device.deviceId), out BacnetAddress adr))
                    continue;

                BacnetObjectId oid = new((BacnetObjectTypes)tag.objectType, tag.address);
                if (TryReadProperty(comm, adr, oid, BacnetPropertyIds.PROP_PRESENT_VALUE, "tag " + tag.name, out IList<BacnetValue> value))
                    ReadTag(tag.name, value);
            }
        }

        // Non-Present_Value properties, read live on every cycle.
        // PROP_PRIORITY_ARRAY is a 16-deep array: one read yields one value per indexed-slot tag,
        // and the whole array for tags without an index.
        private void PollProperties(BacnetClient comm, BacnetConfigTask device)
        {
            if (!bacnetAddr_list.TryGetValue((device.id, device.deviceId), out BacnetAddress adr))
                return;

            List<BacnetConfigData> polled = device.dataVal
                .Where(x => x.property != (uint)BacnetPropertyIds.PROP_PRESENT_VALUE)
                .ToList();
            if (polled.Count == 0)
                return;

            // Priority_Array once per object, not once per tag.
            foreach (var group in polled.Where(x => x.property == (uint)BacnetPropertyIds.PROP_PRIORITY_ARRAY)
                                        .GroupBy(x => (x.objectType, x.address)))
            {
                var oid = new BacnetObjectId((BacnetObjectTypes)group.Key.objectType, group.Key.address);
                if (TryReadProperty(comm, adr, oid, BacnetPropertyIds.PROP_PRIORITY_ARRAY, $"Priority_Array of object {group.Key.objectType}:{group.Key.address}", out IList<BacnetValue> values))
                {
                    foreach (var td in DistributePriorityArray(values, group))
                        SetTag(td);
                    // index>0 rows also record the slot's application tag for later writes
                    foreach (var tag in group.Where(t => t.index > 0 && values.Count >= t.index))
                    {
                        // Slots are 1-based: index 3 reads values[2]. The filter above ensures
                        // index does not exceed the number of returned slots.
                        var v = values[(int)tag.index - 1];
                        if (v.Tag != 0)  // 0 = null slot: no type to record
                            tagApplication.TryAdd(tag.name, v.Tag);
                    }
                }
            }

            foreach (BacnetConfigData tag in polled.Where(x => x.property != (uint)BacnetPropertyIds.PROP_PRIORITY_ARRAY))
            {
                BacnetObjectId oid = new((BacnetObjectTypes)tag.objectType, tag.address);
                if (TryReadProperty(comm, adr, oid, (BacnetPropertyIds)tag.property, $"tag {tag.name}", out IList<BacnetValue> value))
                    ReadTag(tag.name, value);
            }
        }

        /// <summary>Positional, matching WriteTag's slot mapping. index 1-16 = slot; no index = whole array, JSON-serialized. An index beyond values.Count is dropped.</summary>
        internal static List<TagData> DistributePriorityArray(IList<BacnetValue> values, IEnumerable<BacnetConfigData> tags)
        {
            var rows = new List<TagData>();
            // With no values, every tag is skipped and an empty list is returned.
            if (values == null) return rows;
            DateTime now = DateTime.Now;
            foreach (var tag in tags)
            {
                if (tag.index > 0)
                {
                    if (values.Count >= tag.index)
                        rows.Add(new TagData(tag.name, now, values[(int)tag.index - 1].Value));
                }
                else
                    rows.Add(new TagData(tag.name, now, JsonConvert.SerializeObject(values.Select(v => v.Value))));
            }
            return rows;
        }

        private void ReadTag(string tagname, IList<BacnetValue> value)
        {
            foreach (var v in value)
                ReadTagValue(tagname, v);
        }

        private void ReadTagValue(string tagname, BacnetValue v)
        {
            if (v.Tag != 0 && !tagApplication.ContainsKey(tagname))
                tagApplication.TryAdd(tagname, v.Tag);
            SetTag(new TagData(tagname, DateTime.Now, v.Value));
        }

        // Per-task WriteTag. We iterate task.dataVal rather than name2value because BACnet writes
        // need a full config row (address, objectType, property, priority, type) — name2value is
        // just {name -> value}.
        protected void WriteTag(BacnetClient comm, BacnetConfigTask task,
                                Dictionary<string, dynamic> name2value)
        {
            foreach (BacnetConfigData tag in task.dataVal.Where(x => name2value.ContainsKey(x.name)))
            {
                if (!name2value.TryGetValue(tag.name, out dynamic value))
                    continue;
                try
                {
                    // Until the device has been discovered, writes to its tags are skipped without
                    // a log entry.
                    if (!bacnetAddr_list.TryGetValue((task.id, task.deviceId), out BacnetAddress adr))
                        continue;

                    // Index 0 on Priority_Array means the whole-array tag, which cannot be
                    // written.
                    bool indexedWrite = tag.property == (uint)BacnetPropertyIds.PROP_PRIORITY_ARRAY && tag.index != 0;
                    if (tag.property == (uint)BacnetPropertyIds.PROP_PRIORITY_ARRAY && !indexedWrite)
                    {
                        status.LogWarning("Tag " + tag.name + ": Priority_Array is read-only; write to a slot tag (index 1-16) instead.");
                        continue;
                    }
                    BacnetPropertyIds property = indexedWrite ? BacnetPropertyIds.PROP_PRESENT_VALUE : (BacnetPropertyIds)tag.property;
                    // a slot tag writes Present_Value at its slot's priority
                    uint priority = indexedWrite ? tag.index
                                  : property == BacnetPropertyIds.PROP_PRESENT_VALUE ? tag.priority : 0u;
                    // A tag type recorded from an earlier read wins over the type column. Until a
                    // tag has been read with a non-null value, the column decides. Because the
                    // recording uses TryAdd, the first recorded type sticks until StopDevices.
                    BacnetApplicationTags? tagData = tagApplication.TryGetValue(tag.name, out var stored)
                        ? stored
                        : MapTypeColumn(tag.type, tag.objectType);
                    BacnetValue[] ldata_old = new BacnetValue[1];
                    // Relinquish is checked before any conversion, so "null" or "" never reaches
                    // Convert.ToUInt32 and the like.
                    if (IsRelinquish(value, tagData))
                    {
                        // Slot writes also pass this check, because they target Present_Value.
                        if (property != BacnetPropertyIds.PROP_PRESENT_VALUE)
                        {
                            status.LogWarning("Tag " + tag.name + ": null is not writable to this property; relinquish applies to Present_Value only.");
                            continue;
                        }
                        ldata_old[0] = new BacnetValue(null);
                    }
                    else if (tagData != null)
                        switch (tagData)
                        {
                            case BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN:
                                ldata_old[0] = new BacnetValue(Convert.ToBoolean(value));
                                break;
                            case BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED:
                                // booleans are written as 0/1 enumerations
                                ldata_old[0] = new BacnetValue(tagData.Value, value is bool b ? (b ? 1u : 0u) : Convert.ToUInt32(value));
                                break;
                            case BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT:
                                ldata_old[0] = new BacnetValue(tagData.Value, Convert.ToUInt32(value));
                                break;
                            case BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT:
                                ldata_old[0] = new BacnetValue(Convert.ToInt32(value));
                                break;
                            case BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL:
                                ldata_old[0] = new BacnetValue(Convert.ToSingle(value));
                                break;
                            case BacnetApplicationTags.BACNET_APPLICATION_TAG_DOUBLE:
                                ldata_old[0] = new BacnetValue(Convert.ToDouble(value));
                                break;
                            case BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING:
                                ldata_old[0] = new BacnetValue(Convert.ToString(value));
                                break;
                            default:
                                ldata_old[0] = new BacnetValue(value);
                                break;
                        }
                    else
                        ldata_old[0] = new BacnetValue(value);
                    BacnetObjectId eItem = new BacnetObjectId(
                        (BacnetObjectTypes)tag.objectType, tag.address);
                    // Per call, not on the client: one client serves every device on a segment,
                    // so a persistent priority would leak into writes from other tasks.
                    bool suc;
                    // The set, write and reset must happen under one lock. Otherwise another
                    // task's write on the same client could change WritePriority between the
                    // assignment and the request. The finally resets it to 0 even when the request
                    // throws.
                    lock (_writePriorityLock)
                    {
                        comm.WritePriority = priority;
                        try { suc = comm.WritePropertyRequest(adr, eItem, property, ldata_old, NextInvokeId()); }
                        finally { comm.WritePriority = 0; }
                    }
                    if (suc)
                        status.LogInformation("Successfully wrote value to tag " + tag.name);
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Failed to write tag " + tag.name);
                }
            }
        }

        // A null value relinquishes the command on Present_Value.
        /// <summary>null and the string "null" always relinquish. "" relinquishes unless the target is a character string, where it is written as an empty string.</summary>
        internal static bool IsRelinquish(dynamic value, BacnetApplicationTags? applicationTag)
        {
            if (value == null) return true;
            if (value is string s)
            {
                if (string.Equals(s, "null", StringComparison.OrdinalIgnoreCase)) return true;
                // An empty string aimed at a character-string property is written as "" rather
                // than relinquishing.
                if (s.Length == 0 && applicationTag != BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING) return true;
            }
            return false;
        }

        /// <summary>Maps the operator type column to a BACnet application tag. On binary objects (BI/BO/BV) a bool is written as an enumerated value. Unknown or empty type returns null, so the value's native type is used.</summary>
        internal static BacnetApplicationTags? MapTypeColumn(string type, uint objectType)
        {
            if (string.IsNullOrWhiteSpace(type)) return null;
            bool enumObject = objectType == 3 || objectType == 4 || objectType == 5; // BI/BO/BV
            switch (type.Trim().ToLowerInvariant())
            {
                case "bool": case "boolean": return enumObject ? BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED : BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN;
                case "byte": case "uint8": case "uint16": case "uint32": case "uint64": return BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT;
                case "int8": case "int16": case "int32": case "int64": return BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT;
                case "float": case "real32": return BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL;
                case "real64": case "double": return BacnetApplicationTags.BACNET_APPLICATION_TAG_DOUBLE;
                case "string": return BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING;
                default: return null; // unrecognized
            }
        }
    }
}
