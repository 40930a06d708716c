/*
 * Polls and writes tags on Siemens S7 PLCs through HslCommunication's SiemensS7Net, with one
 * connection per configured task. Starting a task parses its URL, opens a connection and builds a
 * read plan. Numeric tags are sorted into type buckets, their addresses are expanded into 2-byte
 * word slots, and the slots are merged into ranges so each range is fetched with one Read. Each
 * poll cycle reads bools one by one, reads numeric buckets by range, reads the remaining types
 * individually, and publishes each value or null through SetTag. A per-task failure counter,
 * shared by ProcessRead and UpdateCircuitBreaker, suspends polling for 30 s after three failed
 * cycles, while writes go point by point after dividing by the tag's scale.
 */
using TORDEVAN;
using HslCommunication;
using HslCommunication.Core.Device;
using HslCommunication.Profinet.Siemens;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace dxprofinet
{
    /// <summary>
    /// StartTask and StopDevices are overrides, so when they run is decided by the DXDriver base
    /// class; everything else here is reached from them through IOBuilder.
    /// </summary>
    public class Profinet : DXDriver<ProfinetConfig, ProfinetConfigTask, ProfinetConfigJson, ProfinetConfigTaskJson>
    {
        /// <summary>
        /// Holds connections keyed by task URL; it is filled in StartTask and walked in StopDevices
        /// to close each one, and being a ConcurrentDictionary it can be added to while it is being
        /// enumerated, without a lock.
        /// </summary>
        private ConcurrentDictionary<string, SiemensS7Net> siemens7Net_list = new ConcurrentDictionary<string, SiemensS7Net>();
        /// <summary>
        /// Number of consecutive non-skipped poll cycles without any successful read that opens the
        /// breaker in UpdateCircuitBreaker.
        /// </summary>
        private const int CIRCUIT_BREAKER_THRESHOLD = 3;
        /// <summary>
        /// How long ProcessRead skips a task after the breaker opens; each failed retry after the
        /// wait restarts this window.
        /// </summary>
        private const int CIRCUIT_BREAKER_RECOVERY_MS = 30000; // 30 seconds

        public Profinet(CommandLineOption _cmdline, ILogger<Profinet> _logger, IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime)
        {
        }
        protected override ModuleType DEFAULT_MODULETYPE
        {
            get { return ModuleType.PLANT_IO; }
        }
        protected override string DEFAULT_ADDINNAME
        {
            get { return "Profinet"; }
        }

        /// <summary>
        /// Header row used when a default tag CSV is created; name, address, type, length and scale
        /// are the data point fields that the read and write paths below rely on.
        /// </summary>
        protected override string CSV_DEFAULT_CONTENT
        {
            get { return @"disable,name,description,address,type,length,default,scale" + "\n"; }
        }

        /// <summary>
        /// Registers the HslCommunication authorization code before any connection is made; if the
        /// library rejects it, an error is logged and startup carries on.
        /// </summary>
        protected override void InitializeLicense()
        {
            if (Authorization.SetAuthorizationCode(@"YOUR-HSL-AUTHORIZATION-CODE") == false)
                status.LogError(@"Authorization failed! The current program only run for 8 hours every time it is started!");
        }

        /// <summary>
        /// Wires one connected device to the base class's polling and write loops, handing each a
        /// callback bound to this connection and task.
        /// </summary>
        protected override void IOBuilder(Object client, ProfinetConfigTask task, CancellationToken token)
        {
            // Must run before TriggerTask, because ProcessRead depends on the batch lists, address
            // plans and batchTagNames that ProcessBatch fills.
            ProcessBatch(task);
            // The cast goes through dynamic, so a client that is not a SiemensS7Net throws at
            // runtime here, before either loop is wired.
            SiemensS7Net profinet_device = (dynamic)client;
            // Each trigger runs one ProcessRead cycle; its StatusCode has Code 1 when a read in
            // that cycle failed.
            TriggerTask(task, token, () => { return ProcessRead(profinet_device, task); });
            // Incoming name-to-value maps go to ProcessWrite with the same connection and
            // cancellation token.
            WriteProcess(task, token, (Dictionary<string, Object> name2val) => { ProcessWrite(profinet_device, task, name2val, token); });
        }

        /// <summary>
        /// Starts one task by parsing the URL into IP and port, configuring a SiemensS7Net from the
        /// task's model, rack, slot, timeout and TSAP values, connecting, registering the
        /// connection and handing it to IOBuilder. A missing or unparsable URL only logs a warning,
        /// and an exception anywhere on the path is logged.
        /// </summary>
        protected override bool StartTask(ProfinetConfigTask task, CancellationToken token)
        {
            if (!string.IsNullOrWhiteSpace(task.url))
            {
                // 102 is passed to the parser along with the URL; it is the ISO-on-TCP port that
                // S7 connections use. A false result leads to the invalid-address warning below.
                if (Common.ReadServerSetting(task.url, out string ip, out int port, 102))
                {
                    try
                    {
                        // MapModel picks the PLC family, and a single task.timeout feeds both the
                        // connect and the receive timeout. Convert.ToByte throws when the slot
                        // does not fit in 0–255, and that exception is caught below.
                        var siemensS7Net = new SiemensS7Net(MapModel(task.model))
                        {
                            IpAddress = ip,
                            Port = port,
                            Rack = task.rack,
                            Slot = Convert.ToByte(task.slot),
                            ConnectTimeOut = Convert.ToInt32(task.timeout),
                            ReceiveTimeOut = Convert.ToInt32(task.timeout),
                            LocalTSAP = task.localTSAP,
                            DestTSAP = task.destTSAP
                        };
                        // Opens the connection once; every later read and write for this task
                        // reuses this same instance.
                        siemensS7Net.ConnectServer();
                        status.LogSuccess($"Successfully set persistent connection for Siemen device {task.id} at URL: {task.url}.");
                        // If the URL is already registered by another task, TryAdd leaves the
                        // earlier connection in place and returns false.
                        siemens7Net_list.TryAdd(task.url, siemensS7Net);

                        // start task
                        IOBuilder(siemensS7Net, task, token);
                    }
                    catch (Exception exe)
                    {
                        // Catches failures from model mapping, the numeric conversions, connecting
                        // and IOBuilder alike, all under the same message.
                        status.LogException(exe, $"Please use a valid slot number.\nA valid slot number of {task.id} needs to be non-negative integer.");
                    }
                }
                else
                {
                    status.LogWarning("Failed to load Profinet. Invalid address " + task.url + ".");
                }
            }
            else
            {
                status.LogWarning("Failed to load Profinet " + task.id + ". URL is not configured.");
            }
            return true;
        }

        /// <summary>
        /// Closes every registered connection first and then marks each configured task offline,
        /// including tasks whose connection never started.
        /// </summary>
        protected override void StopDevices()
        {
            status.LogInformation("Stopping Profinet...");
            foreach (SiemensS7Net d in siemens7Net_list.Values)
            {
                d.ConnectClose();
            }
            foreach (var task in config.task)
            {
                SetDeviceOffline(task);
            }
        }

        /// <summary>
        /// Translates the configured model text into the HSL PLC family case-insensitively through
        /// ToUpper, so "s7-1500" selects S1500. A null model throws NullReferenceException, which
        /// StartTask's catch receives, and each branch logs which family is in use.
        /// </summary>
        private SiemensPLCS MapModel(string model)
        {
            switch (model.ToUpper())
            {
                // If statement for Siemens Model S7-1200
                case "S7-1200":
                    status.LogSuccess("Running on Model S7-1200.");
                    return SiemensPLCS.S1200;
                // If statement for Siemens Model S7-300
                case "S7-300":
                    status.LogSuccess("Running on Model S7-300.");
                    return SiemensPLCS.S300;
                // If statement for Siemens Model S7-400
                case "S7-400":
                    status.LogSuccess("Running on Model S7-400.");
                    return SiemensPLCS.S400;
                // If statement for Siemens Model S7-1500
                case "S7-1500":
                    status.LogSuccess("Running on Model S7-1500.");
                    return SiemensPLCS.S1500;
                // If statement for Siemens Model S7-200Smart
                case "S7-200SMART":
                    status.LogSuccess("Running on Model S7-200Smart.");
                    return SiemensPLCS.S200Smart;
                // If statement for Siemens Model S7-200
                case "S7-200":
                    status.LogSuccess("Running on Model S7-200.");
                    return SiemensPLCS.S200;
                // Any text not matched above runs as S7-1200, and the fallback is logged.
                default:
                    status.LogInformation("No matching model. Switch to default model.");
                    status.LogSuccess("Running on Model S7-1200.");
                    return SiemensPLCS.S1200;
            }
        }

        /// <summary>
        /// Builds the per-task read plan when IOBuilder starts the task. Every batch list is
        /// recreated, and each data point whose lower-cased type is bool or a batchable numeric
        /// type is filed into its bucket with its name recorded in batchTagNames. Address plans are
        /// then computed per numeric type, so each cycle ProcessBatchReads only reads and converts.
        /// </summary>
        private void ProcessBatch(ProfinetConfigTask device)
        {
            // Group addresses by type
            device.boolBatch = new List<KeyValuePair<string, string>>();
            device.doubleBatch = new List<KeyValuePair<string, string>>();
            device.floatBatch = new List<KeyValuePair<string, string>>();
            device.int16Batch = new List<KeyValuePair<string, string>>();
            device.int32Batch = new List<KeyValuePair<string, string>>();
            device.int64Batch = new List<KeyValuePair<string, string>>();
            device.uint16Batch = new List<KeyValuePair<string, string>>();
            device.uint32Batch = new List<KeyValuePair<string, string>>();
            device.uint64Batch = new List<KeyValuePair<string, string>>();
            // ProcessRead checks this set to skip points on its individual path; membership is by
            // name, so any other data point with the same name is skipped as well.
            device.batchTagNames = new HashSet<string>();

            // Matching is case-insensitive via ToLower, so "Int32", "INT" and "int" all land in
            // int32Batch.
            device.dataVal.ForEach(x =>
            {
                switch (x.type.ToLower())
                {
                    case "bool":
                    case "boolean":
                        device.boolBatch.Add(new KeyValuePair<string, string>(x.name, x.address));
                        break;
                    case "double":
                    case "real64":
                        device.doubleBatch.Add(new KeyValuePair<string, string>(x.name, x.address));
                        break;
                    case "float":
                    case "real32":
                        device.floatBatch.Add(new KeyValuePair<string, string>(x.name, x.address));
                        break;
                    case "int16":
                    case "short":
                        device.int16Batch.Add(new KeyValuePair<string, string>(x.name, x.address));
                        break;

                    case "int32":
                    case "int":
                        device.int32Batch.Add(new KeyValuePair<string, string>(x.name, x.address));
                        break;
                    case "int64":
                    case "long":
                        device.int64Batch.Add(new KeyValuePair<string, string>(x.name, x.address));
                        break;
                    case "uint16":
                    case "ushort":
                        device.uint16Batch.Add(new KeyValuePair<string, string>(x.name, x.address));
                        break;
                    case "uint32":
                    case "uint":
                        device.uint32Batch.Add(new KeyValuePair<string, string>(x.name, x.address));
                        break;
                    case "uint64":
                    case "ulong":
                        device.uint64Batch.Add(new KeyValuePair<string, string>(x.name, x.address));
                        break;
                    default:
                        return; // String and unknown types fall back to individual reads
                }
                // Reached only after a batchable case's break; the default case's return bypasses
                // it, so those names stay off the set.
                device.batchTagNames!.Add(x.name);
            });

            // Pre-compute padded addresses and range groups for each batchable type
            // (avoids per-cycle regex + padding + sort inside ReadBatch)
            (device.doublePaddedAddresses, device.doubleAddressIndex, device.doubleRanges) = PrecomputeNumericPlan(device.doubleBatch, 3);
            (device.floatPaddedAddresses, device.floatAddressIndex, device.floatRanges) = PrecomputeNumericPlan(device.floatBatch, 1);
            (device.int16Addresses, device.int16AddressIndex, device.int16Ranges) = PrecomputeNumericPlan(device.int16Batch, 0);
            (device.int32PaddedAddresses, device.int32AddressIndex, device.int32Ranges) = PrecomputeNumericPlan(device.int32Batch, 1);
            (device.int64PaddedAddresses, device.int64AddressIndex, device.int64Ranges) = PrecomputeNumericPlan(device.int64Batch, 3);
            (device.uint16Addresses, device.uint16AddressIndex, device.uint16Ranges) = PrecomputeNumericPlan(device.uint16Batch, 0);
            (device.uint32PaddedAddresses, device.uint32AddressIndex, device.uint32Ranges) = PrecomputeNumericPlan(device.uint32Batch, 1);
            (device.uint64PaddedAddresses, device.uint64AddressIndex, device.uint64Ranges) = PrecomputeNumericPlan(device.uint64Batch, 3);
        }

        /// <summary>
        /// Turns one type bucket into what ReadBatch needs: the word-slot address list, an address
        /// lookup and the merged read ranges. padCount is the number of extra 2-byte words after
        /// each address: 3 for 8-byte types, 1 for 4-byte types and 0 for 2-byte types, whose raw
        /// addresses are used as they are.
        /// </summary>
        private (string[] paddedAddresses, Dictionary<string, int> addressIndex, List<(string start, ushort count)> ranges)
            PrecomputeNumericPlan(List<KeyValuePair<string, string>> batch, int padCount)
        {
            // An empty or null bucket yields empty results; ReadNumericBatch then returns at once
            // because its batch is empty.
            if (batch == null || !batch.Any())
                return (Array.Empty<string>(), new Dictionary<string, int>(), new List<(string, ushort)>());
            var rawAddresses = batch.Select(kvp => kvp.Value).ToArray();
            // For a float at DB1.DBD4 with padCount 1, the list becomes DB1.DBD4 and DB1.DBD6.
            var padded = padCount > 0 ? PadAddress(rawAddresses, padCount) : rawAddresses;
            var index = BuildAddressIndex(padded);
            // Ranges are built from the padded list, so every word of every value falls inside
            // some range.
            var ranges = GroupContiguousRanges(padded);
            return (padded, index, ranges);
        }

        /// <summary>
        /// Maps each address to its position, with the later position winning for a repeated
        /// address; ReadBatch uses it only as a membership test and scans for positions itself.
        /// </summary>
        private Dictionary<string, int> BuildAddressIndex(string[] addresses)
        {
            var result = new Dictionary<string, int>();
            for (int i = 0; i < addresses.Length; i++)
                result[addresses[i]] = i;
            return result;
        }

        // ---- Batch read helpers to reduce individual Read() calls ----

        private List<(string start, ushort count)> GroupContiguousRanges(string[] addresses, int maxWordsPerGroup = 255, int gapTolerance = 255)
        {
            // Merges word addresses into as few reads as possible. Addresses are sorted by prefix
            // and then by number, and a following address with the same prefix joins the current
            // range while its number is at most rangeEnd + 1 + gapTolerance and less than
            // maxWordsPerGroup above the range start. Example: DB1.DBW0, DB1.DBW4 and DB1.DBW300
            // give (DB1.DBW0, 5) and (DB1.DBW300, 1), since 300 > 4 + 256. Addresses without
            // trailing digits come first, each as a range of 1.
            var result = new List<(string, ushort)>();
            if (addresses == null || addresses.Length == 0) return result;

            // Parse each address into letter part + number part
            var regex = new System.Text.RegularExpressions.Regex(@"^(.*?)(\d+)$");
            var parsed = new List<(string area, int start, string original)>();
            foreach (var addr in addresses)
            {
                // The lazy prefix and greedy digit group take every trailing digit, so DB10.DBW120
                // splits into DB10.DBW and 120.
                var m = regex.Match(addr);
                if (m.Success)
                {
                    parsed.Add((m.Groups[1].Value, int.Parse(m.Groups[2].Value), addr));
                }
                else
                {
                    // Can't parse — read individually
                    result.Add((addr, 1));
                }
            }

            // Group by area (DB, I, Q, M)
            var byArea = parsed.OrderBy(x => x.area).ThenBy(x => x.start).ToList();
            int idx = 0;
            // Each pass of the outer loop produces exactly one range, starting from the first
            // address not yet used.
            while (idx < byArea.Count)
            {
                var current = byArea[idx];
                // rangeEnd tracks the highest number merged so far; the gap test is measured from
                // rangeEnd and the size cap from rangeStart.
                int rangeStart = current.start;
                int rangeEnd = current.start;

                while (idx + 1 < byArea.Count
                    && byArea[idx + 1].area == current.area
                    && byArea[idx + 1].start <= rangeEnd + 1 + gapTolerance
                    && (byArea[idx + 1].start - rangeStart) < maxWordsPerGroup)
                {
                    idx++;
                    rangeEnd = byArea[idx].start;
                }

                // Span in address units from the first start to the last; a single address gives
                // 1, and with the default cap the span is at most 255.
                ushort count = (ushort)(rangeEnd - rangeStart + 1);
                result.Add(($"{current.area}{rangeStart}", count));
                idx++;
            }
            return result;
        }

        /// <summary>
        /// Expands each address into count + 1 addresses spaced 2 apart, the 2-byte slots one value
        /// covers, so DB1.DBD0 with count 3 becomes DB1.DBD0, 2, 4 and 6. Output keeps the input
        /// order, so slots 4·i to 4·i+3 belong to the i-th double, and addresses without trailing
        /// digits produce no entries.
        /// </summary>
        private string[] PadAddress(string[] addresses, int count)
        {
            var allAddresses = new List<string>();
            var regex = new Regex(@"^(.*?)(\d+)$");
            foreach (var address in addresses)
            {
                var match = regex.Match(address);
                if (match.Success)
                {
                    var prefix = match.Groups[1].Value;
                    var number = int.Parse(match.Groups[2].Value);

                    for (int i = 0; i <= count; i++)
                    {
                        allAddresses.Add(prefix + (number + i * 2).ToString());
                    }
                }
            }
            return allAddresses.ToArray();
        }

        /// <summary>
        /// Fills one buffer with 2 bytes per entry of addresses, in that array's order, reading
        /// each range only once. The slot for addresses[k] starts at byte k·2, so the padded slots
        /// of one value sit next to each other and the decoder in ReadNumericBatch can read values
        /// back to back. Any failed range returns that failure at once, and the bytes already
        /// gathered are dropped.
        /// </summary>
        private OperateResult<byte[]> ReadBatch(SiemensS7Net device, string[] addresses, List<(string start, ushort count)> ranges, Dictionary<string, int> addressIndex)
        {
            // Read each contiguous range in one call, then extract values from the result buffer
            byte[] allBytes = new byte[addresses.Length * 2]; // 2 bytes per word/address
            var regex = new System.Text.RegularExpressions.Regex(@"^(.*?)(\d+)$");

            foreach (var (start, count) in ranges)
            {
                // count + 1 covers the second byte of the highest address in the range. Example:
                // float tags at DB1.DBD0 and DB1.DBD4 pad to DB1.DBD0, 2, 4 and 6, which group
                // into (DB1.DBD0, 7), so 8 bytes are read.
                var result = device.Read(start, (ushort)(count + 1));
                if (!result.IsSuccess)
                    return OperateResult.CreateFailedResult<byte[]>(result);

                // Extract the original addresses from this range
                var match = regex.Match(start);
                if (match.Success)
                {
                    var area = match.Groups[1].Value;
                    var startNum = int.Parse(match.Groups[2].Value);
                    // j walks every number in the range, and the address numbered startNum + j
                    // starts at byte j of the response. In the example, j = 0, 2, 4 and 6 copy
                    // bytes 0–1, 2–3, 4–5 and 6–7 into slots 0 to 3, while odd j are not in the
                    // index and are passed over.
                    for (int j = 0; j < count; j++)
                    {
                        string addr = $"{area}{startNum + j}";
                        if (addressIndex.ContainsKey(addr))
                        {
                            // Every position holding this address is filled, so a repeated address
                            // puts the same bytes in each of its slots.
                            for (int k = 0; k < addresses.Length; k++)
                                if (addresses[k] == addr)
                                    Array.Copy(result.Content, j, allBytes, k * 2, 2);
                        }
                    }
                }
                else
                {
                    // Fallback: single address, just copy first 2 bytes
                    if (addressIndex.ContainsKey(start))
                    {
                        // An address without trailing digits was read as its own range with length
                        // 2, and up to 2 of its bytes go to each matching slot.
                        for (int k = 0; k < addresses.Length; k++)
                            if (addresses[k] == start)
                                Array.Copy(result.Content, 0, allBytes, k * 2, Math.Min(result.Content.Length, 2));
                    }
                }
            }
            return OperateResult.CreateSuccessResult(allBytes);
        }

        /// <summary>
        /// Runs the batched part of one poll cycle and returns true if at least one bool read or
        /// one numeric bucket succeeded. A failed bool publishes null for that tag only, while a
        /// failed bucket publishes null for every tag in it.
        /// </summary>
        private bool ProcessBatchReads(SiemensS7Net device, ProfinetConfigTask task)
        {
            bool hadSuccess = false;

            // Bool reads are always individual (cannot be batched)
            if (task.boolBatch != null && task.boolBatch.Any())
            {
                foreach (var kvp in task.boolBatch)
                {
                    try
                    {
                        // Each bool is a separate request at its configured address, so one bad
                        // bool does not affect the others.
                        var result = device.ReadBool(kvp.Value);
                        if (result.IsSuccess == true)
                        {
                            hadSuccess = true;
                            SetTag(new TagData(kvp.Key, DateTime.Now, result.Content), null, task.uniqueTaskId);
                        }
                        else
                        {
                            // Library error code 10000 gets an address-format hint; any other
                            // failure logs the library's own message.
                            if (result.ErrorCode == 10000)
                                status.LogError("Please enter the correct format of address (" + kvp.Value + ").");
                            else
                                status.LogError("Failed to read from address " + kvp.Value + ". " + result.Message);
                            SetTag(new TagData(kvp.Key, DateTime.Now, null), null, task.uniqueTaskId);
                        }
                    }
                    catch (Exception exe)
                    {
                        status.LogError("Failed to read bool batch. " + exe.Message);
                        SetTag(new TagData(kvp.Key, DateTime.Now, null), null, task.uniqueTaskId);
                    }
                }
            }

            // Numeric range reads — each pre-computed range is read in one call
            void ReadNumericBatch<T>(List<KeyValuePair<string, string>> batch, string[] addresses, List<(string start, ushort count)> ranges, Dictionary<string, int> addrIndex, Func<byte[], int, int, T[]> transform, double scale = 1.0)
            {
                // Declared as a local function so it can set the enclosing hadSuccess and use
                // device and task directly. A null or empty bucket, or missing ranges, reads
                // nothing and leaves hadSuccess as it was.
                if (batch == null || !batch.Any() || ranges == null)
                    return;
                try
                {
                    var result = ReadBatch(device, addresses, ranges, addrIndex);
                    if (result.IsSuccess)
                    {
                        hadSuccess = true;
                        // transform decodes batch.Count values from offset 0 of the buffer
                        // ReadBatch built; two floats, for instance, consume its 8 bytes.
                        T[] values = transform(result.Content, 0, batch.Count);
                        for (int i = 0; i < batch.Count; i++)
                        {
                            object? value = values[i];
                            // The scale comes from the first data point with this name; the scale
                            // argument is used only when no such point exists.
                            var tag = task.dataVal.FirstOrDefault(d => d.name == batch[i].Key);
                            double tagScale = tag != null ? Convert.ToDouble(tag.scale) : scale;
                            // A scale of exactly 1.0 publishes the decoded value unchanged.
                            if (tagScale != 1.0)
                            {
                                double scaled = tagScale * Convert.ToDouble(values[i]);
                                // Float and double keep the fraction, while integer types are
                                // truncated toward zero first, so raw 7 with scale 1.5 gives 10.5
                                // and publishes 10. Convert.ChangeType throws OverflowException
                                // when the result does not fit T, and the catch below then nulls
                                // the whole bucket.
                                value = Convert.ChangeType(typeof(T) == typeof(float) || typeof(T) == typeof(double) ? scaled : Math.Truncate(scaled), typeof(T));
                            }
                            SetTag(new TagData(batch[i].Key, DateTime.Now, value), null, task.uniqueTaskId);
                        }
                    }
                    else
                    {
                        // Any range failing inside ReadBatch fails this whole bucket, so every tag
                        // in it is published as null.
                        status.LogError("Failed to read batch. " + result.Message);
                        foreach (var kvp in batch)
                            SetTag(new TagData(kvp.Key, DateTime.Now, null), null, task.uniqueTaskId);
                    }
                }
                catch (Exception exe)
                {
                    status.LogError("Failed to read batch. " + exe.Message);
                    foreach (var kvp in batch)
                        SetTag(new TagData(kvp.Key, DateTime.Now, null), null, task.uniqueTaskId);
                }
            }

            // Buckets are read in a fixed order, double through uint64, each with its own
            // addresses, ranges and index and the matching decoder from the connection's
            // ByteTransform, which supplies the byte order.
            ReadNumericBatch(task.doubleBatch, task.doublePaddedAddresses, task.doubleRanges, task.doubleAddressIndex, (buffer, index, length) => device.ByteTransform.TransDouble(buffer, index, length));
            ReadNumericBatch(task.floatBatch, task.floatPaddedAddresses, task.floatRanges, task.floatAddressIndex, (buffer, index, length) => device.ByteTransform.TransSingle(buffer, index, length));
            ReadNumericBatch(task.int16Batch, task.int16Addresses, task.int16Ranges, task.int16AddressIndex, (buffer, index, length) => device.ByteTransform.TransInt16(buffer, index, length));
            ReadNumericBatch(task.int32Batch, task.int32PaddedAddresses, task.int32Ranges, task.int32AddressIndex, (buffer, index, length) => device.ByteTransform.TransInt32(buffer, index, length));
            ReadNumericBatch(task.int64Batch, task.int64PaddedAddresses, task.int64Ranges, task.int64AddressIndex, (buffer, index, length) => device.ByteTransform.TransInt64(buffer, index, length));
            ReadNumericBatch(task.uint16Batch, task.uint16Addresses, task.uint16Ranges, task.uint16AddressIndex, (buffer, index, length) => device.ByteTransform.TransUInt16(buffer, index, length));
            ReadNumericBatch(task.uint32Batch, task.uint32PaddedAddresses, task.uint32Ranges, task.uint32AddressIndex, (buffer, index, length) => device.ByteTransform.TransUInt32(buffer, index, length));
            ReadNumericBatch(task.uint64Batch, task.uint64PaddedAddresses, task.uint64Ranges, task.uint64AddressIndex, (buffer, index, length) => device.ByteTransform.TransUInt64(buffer, index, length));

            return hadSuccess;
        }

        // Circuit Breaker for dead target nodes
        private void UpdateCircuitBreaker(ProfinetConfigTask device, bool hadSuccess)
        {
            // Called at the end of every ProcessRead that was not skipped. Trace: three failed
            // cycles in a row bring consecutiveFailures to 3 and open the breaker with the current
            // time, and ProcessRead then skips cycles for 30 s. A failed retry after that restamps
            // circuitOpenedAt for another 30 s, while any success closes the breaker and zeroes
            // the counter.
            if (hadSuccess)
            {
                if (device.circuitOpen)
                {
                    device.circuitOpen = false;
                    status.LogSuccess("Target " + device.url + " recovered, resuming normal polling.");
                }
                // Resetting on every success means failures only count when they are consecutive.
                device.consecutiveFailures = 0;
            }
            else
            {
                // Only counts cycles that actually ran; cycles skipped during the wait return from
                // ProcessRead before reaching here.
                device.consecutiveFailures++;
                if (device.consecutiveFailures >= CIRCUIT_BREAKER_THRESHOLD && !device.circuitOpen)
                {
                    device.circuitOpen = true;
                    // ProcessRead measures the 30 s wait from this time stamp.
                    device.circuitOpenedAt = DateTime.Now;
                    status.LogWarning($"Target {device.url} unreachable after {CIRCUIT_BREAKER_THRESHOLD} cycles. Polling suspended for {CIRCUIT_BREAKER_RECOVERY_MS / 1000}s.");
                }
                else if (device.circuitOpen)
                {
                    // Keep extending recovery window while still offline
                    device.circuitOpenedAt = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Runs one poll cycle for a task. While the breaker's wait runs, it returns an untouched
        /// StatusCode. Otherwise it runs the batch reads, then individual reads for points outside
        /// batchTagNames, and finally passes whether anything succeeded to UpdateCircuitBreaker.
        /// Code is set to 1 when the batch part has no success or any individual read returns a
        /// failed result.
        /// </summary>
        private StatusCode ProcessRead(SiemensS7Net siemensS7Net, ProfinetConfigTask device)
        {
            var code = new StatusCode();

            // Circuit Breaker: skip polling if target is dead and recovery time hasn't elapsed
            if (device.circuitOpen)
            {
                // After 30 s the breaker is still marked open; this cycle is the retry, and
                // UpdateCircuitBreaker decides whether it closes.
                if ((DateTime.Now - device.circuitOpenedAt).TotalMilliseconds < CIRCUIT_BREAKER_RECOVERY_MS)
                {
                    return code; // Skip this cycle entirely
                }
                status.LogInformation($"Circuit breaker recovery attempt for {device.url}...");
            }

            // Becomes true once any tag in this cycle, batched or individual, yields a value.
            bool hadSuccess = false;

            // Use batch reads if batch tag names are configured
            if (device.batchTagNames != null && device.batchTagNames.Any())
            {
                hadSuccess = ProcessBatchReads(siemensS7Net, device);
                // The batch part counts as failed only when not a single bool or bucket in it
                // succeeded.
                if (!hadSuccess)
                    code.Code = 1;
            }

            // Individual reads for data points NOT in any batch
            device.dataVal.ForEach(x =>
            {
                // Skip data points that were read by batch
                if (device.batchTagNames != null && device.batchTagNames.Contains(x.name))
                    return;

                TagData? data = null;
                // The type is lower-cased and then also compared with ignoreCase, so the check is
                // case-insensitive in both ways.
                if (string.Compare(x.type.ToLower(), "bool", true) == 0 || string.Compare(x.type.ToLower(), "boolean", true) == 0)
                {
                    try
                    {
                        var result = siemensS7Net.ReadBool(x.address);
                        if (result.IsSuccess == true)
                        {
                            var content = result.Content;
                            data = new TagData(x.name, DateTime.Now, content);
                        }
                        else
                        {
                            // Same split as on the batch path: error code 10000 gets the
                            // address-format hint, and other failures log the library's message.
                            if (result.ErrorCode == 10000)
                            {
                                status.LogError("Please enter the correct format of address (" + x.address + ").");
                            }
                            else
                            {
                                status.LogError("Failed to read from address " + x.address + ". " + result.Message);
                            }
                            code.Code = 1;
                            // Publishes null so consumers see the failed read; data stays null, so
                            // nothing is published again at the end of this point.
                            SetTag(new TagData(x.name, DateTime.Now, null), null, device.uniqueTaskId);
                        }
                    }
                    catch (Exception exe)
                    {
                        // An exception is only logged, and code and this tag keep their earlier
                        // state for this point.
                        status.LogException(exe, $"Failed to read from address " + x.address + ".");
                    }
                }
                else if (string.Compare(x.type.ToLower(), "byte", true) == 0 || string.Compare(x.type.ToLower(), "int8", true) == 0)
                {
                    try
                    {
                        var result = siemensS7Net.ReadByte(x.address);
                        if (result.IsSuccess == true)
                        {
                            // The raw byte is multiplied by the point's scale and cast back to
                            // byte, so raw 20 with scale 2 publishes 40.
                            object content = (byte)(x.scale * result.Content);
                            data = new TagData(x.name, DateTime.Now, content);
                        }
                        else
                        {
                            if (result.ErrorCode == 10000)
                            {
                                status.LogError("Please enter the correct format of address (" + x.address + ").");
                            }
                            else
                            {
                                status.LogError("Failed to read from address " + x.address + ". " + result.Message);
                            }
                            code.Code = 1;
                            SetTag(new TagData(x.name, DateTime.Now, null), null, device.uniqueTaskId);
                        }
                    }
                    catch (Exception exe)
                    {
                        status.LogException(exe, $"Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type.ToLower(), "double", true) == 0 || string.Compare(x.type.ToLower(), "real64", true) == 0)
                {
                    try
                    {
                        var result = siemensS7Net.ReadDouble(x.address);
                        if (result.IsSuccess == true)
                        {
                            // Unlike the batch path, scaling is always applied here, and a scale
                            // of 1 leaves the value as read.
                            object content = (double)(x.scale * result.Content);
                            data = new TagData(x.name, DateTime.Now, content);
                        }
                        else
                        {
                            if (result.ErrorCode == 10000)
                            {
                                status.LogError("Please enter the correct format of address (" + x.address + ").");
                            }
                            else
                            {
                                status.LogError("Failed to read from address " + x.address + ". " + result.Message);
                            }
                            code.Code = 1;
                            SetTag(new TagData(x.name, DateTime.Now, null), null, device.uniqueTaskId);
                        }
                    }
                    catch (Exception exe)
                    {
                        status.LogException(exe, $"Failed to read from address " + x.address + ".");
                    }
                }
                else if (string.Compare(x.type.ToLower(), "float", true) == 0 || string.Compare(x.type.ToLower(), "real32", true) == 0)
                {
                    try
                    {
                        var result = siemensS7Net.ReadFloat(x.address);
                        if (result.IsSuccess == true)
                        {
                            // The product is cast back to float before publishing, so the tag's
                            // type stays float whatever the scale's type.
                            object content = (float)(x.scale * result.Content);
                            data = new TagData(x.name, DateTime.Now, content);
                        }
                        else
                        {
                            if (result.ErrorCode == 10000)
                            {
                                status.LogError("Please enter the correct format of address (" + x.address + ").");
                            }
                            else
                            {
                                status.LogError("Failed to read from address " + x.address + ". " + result.Message);
                            }
                            code.Code = 1;
                            SetTag(new TagData(x.name, DateTime.Now, null), null, device.uniqueTaskId);
                        }
                    }
                    catch (Exception exe)
                    {
                        status.LogException(exe, $"Failed to read from address " + x.address + ".");
                    }
                }
                else if (string.Compare(x.type.ToLower(), "int16", true) == 0 || string.Compare(x.type.ToLower(), "short", true) == 0)
                {
                    try
                    {
                        var result = siemensS7Net.ReadInt16(x.address);
                        if (result.IsSuccess == true)
                        {
                            // Integer results are cast back to the tag's type, dropping any
                            // fraction, so raw 7 with scale 1.5 publishes 10.
                            object content = (short)(x.scale * result.Content);
                            data = new TagData(x.name, DateTime.Now, content);
                        }
                        else
                        {
                            if (result.ErrorCode == 10000)
                            {
                                status.LogError("Please enter the correct format of address (" + x.address + ").");
                            }
                            else
                            {
                                status.LogError("Failed to read from address " + x.address + ". " + result.Message);
                            }
                            code.Code = 1;
                            SetTag(new TagData(x.name, DateTime.Now, null), null, device.uniqueTaskId);
                        }
                    }
                    catch (Exception exe)
                    {
                        status.LogException(exe, $"Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type.ToLower(), "int32", true) == 0 || string.Compare(x.type.ToLower(), "int", true) == 0)
                {
                    try
                    {
                        var result = siemensS7Net.ReadInt32(x.address);
                        if (result.IsSuccess == true)
                        {
                            object content = (int)(x.scale * result.Content);
                            data = new TagData(x.name, DateTime.Now, content);
                        }
                        else
                        {
                            if (result.ErrorCode == 10000)
                            {
                                status.LogError("Please enter the correct format of address (" + x.address + ").");
                            }
                            else
                            {
                                status.LogError("Failed to read from address " + x.address + ". " + result.Message);
                            }
                            code.Code = 1;
                            SetTag(new TagData(x.name, DateTime.Now, null), null, device.uniqueTaskId);
                        }
                    }
                    catch (Exception exe)
                    {
                        status.LogException(exe, $"Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type.ToLower(), "int64", true) == 0 || string.Compare(x.type.ToLower(), "long", true) == 0)
                {
                    try
                    {
                        var result = siemensS7Net.ReadInt64(x.address);
                        if (result.IsSuccess == true)
                        {
                            object content = (Int64)(x.scale * result.Content);
                            data = new TagData(x.name, DateTime.Now, content);
                        }
                        else
                        {
                            if (result.ErrorCode == 10000)
                            {
                                status.LogError("Please enter the correct format of address (" + x.address + ").");
                            }
                            else
                            {
                                status.LogError("Failed to read from address " + x.address + ". " + result.Message);
                            }
                            code.Code = 1;
                            SetTag(new TagData(x.name, DateTime.Now, null), null, device.uniqueTaskId);
                        }
                    }
                    catch (Exception exe)
                    {
                        status.LogException(exe, $"Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type.ToLower(), "uint16", true) == 0 || string.Compare(x.type.ToLower(), "ushort", true) == 0)
                {
                    try
                    {
                        var result = siemensS7Net.ReadUInt16(x.address);
                        if (result.IsSuccess == true)
                        {
                            object content = (UInt16)(x.scale * result.Content);
                            data = new TagData(x.name, DateTime.Now, content);
                        }
                        else
                        {
                            if (result.ErrorCode == 10000)
                            {
                                status.LogError("Please enter the correct format of address (" + x.address + ").");
                            }
                            else
                            {
                                status.LogError("Failed to read from address " + x.address + ". " + result.Message);
                            }
                            code.Code = 1;
                            SetTag(new TagData(x.name, DateTime.Now, null), null, device.uniqueTaskId);
                        }
                    }
                    catch (Exception exe)
                    {
                        status.LogException(exe, $"Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type.ToLower(), "uint32", true) == 0 || string.Compare(x.type.ToLower(), "uint", true) == 0)
                {
                    try
                    {
                        var result = siemensS7Net.ReadUInt32(x.address);
                        if (result.IsSuccess == true)
                        {
                            object version = (UInt32)(x.scale * result.Content);
                            data = new TagData(x.name, DateTime.Now, version);
                        }
                        else
                        {
                            if (result.ErrorCode == 10000)
                            {
                                status.LogError("Please enter the correct format of address (" + x.address + ").");
                            }
                            else
                            {
                                status.LogError("Failed to read from address " + x.address + ". " + result.Message);
                            }
                            code.Code = 1;
                            SetTag(new TagData(x.name, DateTime.Now, null), null, device.uniqueTaskId);
                        }
                    }
                    catch (Exception exe)
                    {
                        status.LogException(exe, $"Failed to read form address " + x.address);
                    }
                }
                else if (string.Compare(x.type.ToLower(), "uint64", true) == 0 || string.Compare(x.type.ToLower(), "ulong", true) == 0)
                {
                    try
                    {
                        var result = siemensS7Net.ReadUInt64(x.address);
                        if (result.IsSuccess == true)
                        {
                            object content = (UInt64)(x.scale * result.Content);
                            data = new TagData(x.name, DateTime.Now, content);
                        }
                        else
                        {
                            if (result.ErrorCode == 10000)
                            {
                                status.LogError("Please enter the correct format of address (" + x.address + ").");
                            }
                            else
                            {
                                status.LogError("Failed to read from address " + x.address + ". " + result.Message);
                            }
                            code.Code = 1;
                            SetTag(new TagData(x.name, DateTime.Now, null), null, device.uniqueTaskId);
                        }
                    }
                    catch (Exception exe)
                    {
                        status.LogException(exe, $"Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type.ToLower(), "string", true) == 0 || string.Compare(x.type.ToLower(), "str", true) == 0)
                {
                    try
                    {
                        // Reads x.length bytes as UTF-8. Convert.ToUInt16 throws OverflowException
                        // for a negative length, and the filtered catch below handles it.
                        var result = siemensS7Net.ReadString(x.address, Convert.ToUInt16(x.length), Encoding.UTF8);
                        if (result.IsSuccess == true)
                        {
                            object? content = new object();
                            // Embedded NUL characters are removed before publishing; text without
                            // them is published as read.
                            if (result.Content.ToString().Contains("\0"))
                                content = result.Content.ToString().Replace("\0", "");
                            else
                                content = result.Content;
                            data = new TagData(x.name, DateTime.Now, content);
                        }
                        else
                        {
                            if (result.ErrorCode == 10000)
                            {
                                status.LogError("Please enter the correct format of address (" + x.address + ").");
                            }
                            else
                            {
                                status.LogError("Failed to read from address " + x.address + ". " + result.Message);
                            }
                            code.Code = 1;
                            SetTag(new TagData(x.name, DateTime.Now, null), null, device.uniqueTaskId);
                        }
                    }
                    catch (OverflowException exe) when (x.length < 0)
                    {
                        status.LogException(exe, "Please use a valid data length.\nA valid data length of (" + x.name + ") needs to be non-negative integer.");
                    }
                    catch (Exception exe)
                    {
                        status.LogException(exe, $"Failed to read from address " + x.address);
                    }
                }
                else
                {
                    // An unrecognised type is logged every cycle, and nothing is published for it.
                    status.LogError($"Failed to read from the tag name({x.name}) of {x.address} with the type of ({x.type}).");
                }
                // Publishing a value is what counts as success for the breaker.
                if (data != null)
                {
                    hadSuccess = true;
                    SetTag(data, null, device.uniqueTaskId);
                }
            });

            // Called even when every read failed, so the breaker sees every cycle that was not
            // skipped.
            UpdateCircuitBreaker(device, hadSuccess);

            return code;
        }

        /// <summary>
        /// Writes the values in name2value to the matching data points, one request per point.
        /// Nothing is written when the task is readOnly, and names in the map with no data point
        /// are ignored. Numeric values are divided by the point's scale, the inverse of the
        /// multiply used on read: writing 50 with scale 2 sends 25, and a scale of 0 sends 0.
        /// </summary>
        private void ProcessWrite(SiemensS7Net siemensS7Net, ProfinetConfigTask device, Dictionary<string, object> name2value, CancellationToken token)
        {
            // A deferred LINQ query; it is enumerated by the loop below, so it filters dataVal as
            // it stands at that moment.
            var q = device.dataVal.Where(x => name2value.ContainsKey(x.name));
            if (device.readOnly == false)
            {
                foreach (var d in q)
                {
                    // Checked before each point, so cancellation stops the remaining writes but
                    // not a request already sent.
                    if (token.IsCancellationRequested)
                        return;
                    if (name2value.TryGetValue(d.name, out object? value))
                    {
                        if (string.Compare(d.type.ToLower(), "bool", true) == 0 || string.Compare(d.type.ToLower(), "boolean", true) == 0)
                        {
                            try
                            {
                                // Convert.ToBoolean accepts booleans, numbers (non-zero is true)
                                // and the strings "True"/"False"; any other input throws and is
                                // logged by the catch.
                                OperateResult result = siemensS7Net.Write(d.address, Convert.ToBoolean(value));
                                if (!result.IsSuccess)
                                {
                                    status.LogError($"Failed to write address " + d.address + "." + result.Message);
                                }
                            }
                            catch (Exception exe)
                            {
                                status.LogException(exe, $"Failed to write address " + d.address);
                            }
                        }
                        else if (string.Compare(d.type.ToLower(), "byte", true) == 0 || string.Compare(d.type.ToLower(), "int8", true) == 0)
                        {
                            try
                            {
                                // Convert.ToByte throws before scaling for non-numeric input or
                                // values outside 0–255, and the exception is logged.
                                byte defaultValue = Convert.ToByte(value);
                                byte val = (byte)(d.scale != 0 ? (defaultValue / d.scale) : 0);
                                OperateResult result = siemensS7Net.Write(d.address, val);
                                if (!result.IsSuccess)
                                {
                                    status.LogError($"Failed to write address " + d.address + "." + result.Message);
                                }
                            }
                            catch (Exception exe)
                            {
                                status.LogException(exe, $"Failed to write address " + d.address);
                            }
                        }
                        else if (string.Compare(d.type.ToLower(), "double", true) == 0 || string.Compare(d.type.ToLower(), "real64", true) == 0)
                        {
                            try
                            {
                                double defaultValue = Convert.ToDouble(value);
                                double val = (double)(d.scale != 0 ? defaultValue / d.scale : 0);
                                OperateResult result = siemensS7Net.Write(d.address, val);
                                if (!result.IsSuccess)
                                {
                                    status.LogError($"Failed to write address " + d.address + "." + result.Message);
                                }
                            }
                            catch (Exception exe)
                            {
                                status.LogException(exe, $"Failed to write address " + d.address);
                            }
                        }
                        else if (string.Compare(d.type.ToLower(), "float", true) == 0 || string.Compare(d.type.ToLower(), "real32", true) == 0)
                        {
                            try
                            {
                                float defaultValue = Convert.ToSingle(value);
                                float val = (float)(d.scale != 0 ? defaultValue / d.scale : 0);
                                OperateResult result = siemensS7Net.Write(d.address, val);
                                if (!result.IsSuccess)
                                {
                                    status.LogError($"Failed to write address " + d.address + "." + result.Message);
                                }
                            }
                            catch (Exception exe)
                            {
                                status.LogException(exe, $"Failed to write address " + d.address);
                            }
                        }
                        else if (string.Compare(d.type.ToLower(), "int16", true) == 0 || string.Compare(d.type.ToLower(), "short", true) == 0)
                        {
                            try
                            {
                                Int16 defaultValue = Convert.ToInt16(value);
                                // The division happens before the cast back to short, so any
                                // fraction is dropped and writing 10 with scale 4 sends 2.
                                short val = (short)(d.scale != 0 ? defaultValue / d.scale : 0);
                                OperateResult result = siemensS7Net.Write(d.address, val);
                                if (!result.IsSuccess)
                                {
                                    status.LogError($"Failed to write address " + d.address + "." + result.Message);
                                }
                            }
                            catch (Exception exe)
                            {
                                status.LogException(exe, $"Failed to write address " + d.address);
                            }
                        }
                        else if (string.Compare(d.type.ToLower(), "int32", true) == 0 || string.Compare(d.type.ToLower(), "int", true) == 0)
                        {
                            try
                            {
                                Int32 defaultValue = Convert.ToInt32(value);
                                int val = (int)(d.scale != 0 ? defaultValue / d.scale : 0);
                                OperateResult result = siemensS7Net.Write(d.address, val);
                                if (!result.IsSuccess)
                                {
                                    status.LogError($"Failed to write address " + d.address + "." + result.Message);
                                }
                            }
                            catch (Exception exe)
                            {

                                status.LogException(exe, $"Failed to write address " + d.address);
                            }
                        }
                        else if (string.Compare(d.type.ToLower(), "int64", true) == 0 || string.Compare(d.type.ToLower(), "long", true) == 0)
                        {
                            try
                            {
                                Int64 defaultValue = Convert.ToInt64(value);
                                long val = (long)(d.scale != 0 ? defaultValue / d.scale : 0);
                                OperateResult result = siemensS7Net.Write(d.address, val);
                                if (!result.IsSuccess)
                                {
                                    status.LogError($"Failed to write address " + d.address + "." + result.Message);
                                }
                            }
                            catch (Exception exe)
                            {
                                status.LogException(exe, $"Failed to write address " + d.address);
                            }
                        }
                        else if (string.Compare(d.type.ToLower(), "uint16", true) == 0 || string.Compare(d.type.ToLower(), "ushort", true) == 0)
                        {
                            try
                            {
                                UInt16 defaultValue = Convert.ToUInt16(value);
                                ushort val = (ushort)(d.scale != 0 ? defaultValue / d.scale : 0);
                                OperateResult result = siemensS7Net.Write(d.address, val);
                                if (!result.IsSuccess)
                                {
                                    status.LogError($"Failed to write address " + d.address + "." + result.Message);
                                }
                            }
                            catch (Exception exe)
                            {
                                status.LogException(exe, $"Failed to write address " + d.address);
                            }
                        }
                        else if (string.Compare(d.type.ToLower(), "uint32", true) == 0 || string.Compare(d.type.ToLower(), "uint", true) == 0)
                        {
                            try
                            {
                                UInt32 defaultValue = Convert.ToUInt32(value);
                                uint val = (uint)(d.scale != 0 ? defaultValue / d.scale : 0);
                                OperateResult result = siemensS7Net.Write(d.address, val);
                                if (!result.IsSuccess)
                                {
                                    status.LogError($"Failed to write address " + d.address + "." + result.Message);
                                }
                            }
                            catch (Exception exe)
                            {
                                status.LogException(exe, $"Failed to write address " + d.address);
                            }
                        }
                        else if (string.Compare(d.type.ToLower(), "uint64", true) == 0 || string.Compare(d.type.ToLower(), "ulong", true) == 0)
                        {
                            try
                            {
                                UInt64 defaultValue = Convert.ToUInt64(value);
                                ulong val = (ulong)(d.scale != 0 ? defaultValue / d.scale : 0);
                                OperateResult result = siemensS7Net.Write(d.address, val);
                                if (!result.IsSuccess)
                                {
                                    status.LogError($"Failed to write address " + d.address + "." + result.Message);
                                }
                            }
                            catch (Exception exe)
                            {
                                status.LogException(exe, $"Failed to write address " + d.address);
                            }
                        }
                        else if (string.Compare(d.type.ToLower(), "string", true) == 0 || string.Compare(d.type.ToLower(), "str", true) == 0)
                        {
                            try
                            {
                                // A null value becomes an empty string via Convert.ToString, and
                                // d.length and UTF-8 are passed to the library along with the
                                // text.
                                OperateResult result = siemensS7Net.Write(d.address, Convert.ToString(value), d.length, Encoding.UTF8);
                                if (!result.IsSuccess)
                                {
                                    status.LogError($"Failed to write address " + d.address + "." + result.Message);
                                }
                            }
                            catch (Exception exe)
                            {
                                status.LogException(exe, $"Failed to write address " + d.address);
                            }
                        }
                    }
                }
            }
        }
    }
}
