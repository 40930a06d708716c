/*
 * Polls and writes tags on Panasonic devices over Mewtocol TCP, one HslCommunication client per
 * configured task. StartTask connects the client and stores it by task id. IOBuilder then runs
 * ProcessBatch and hands ProcessRead and ProcessWrite to the base driver's trigger and write
 * callbacks. ProcessBatch sorts tags by type and precomputes padded address lists and contiguous
 * register ranges. Each read cycle bulk-reads bool and numeric tags through ReadBatch, then reads
 * the remaining tags one by one, expanding addressEx tags into consecutive registers. Failure
 * counters and timestamps kept on each task drive a circuit breaker that pauses polling after
 * repeated fully failed cycles.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using TORDEVAN;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using HslCommunication;
using HslCommunication.Profinet.Panasonic;


namespace draratix
{
    /// <summary>
    /// Per-device state lives on the MewtocolConfigTask instance: batch lists, range plans, the
    /// failure count, the open flag and the open time. The driver itself only keeps the client
    /// dictionary and the thread-local read flag.
    /// </summary>
    public class Mewtocol : DXDriver<MewtocolConfig, MewtocolConfigTask, MewtocolConfigJson, MewtocolConfigTaskJson>
    {
        // Circuit breaker constants
        private const int CIRCUIT_BREAKER_THRESHOLD = 3;     // Consecutive fail poll cycles before opening breaker
        /// <summary>
        /// Works with CIRCUIT_BREAKER_THRESHOLD (3). ProcessRead compares the time elapsed since
        /// circuitOpenedAt against this value. A breaker opened at time t allows its next single
        /// attempt on the first trigger at or after t + 30 s.
        /// </summary>
        private const int CIRCUIT_BREAKER_RECOVERY_MS = 30000; // Time in open state before retry (30 seconds)

        protected override ModuleType DEFAULT_MODULETYPE => ModuleType.Default;
        protected override string DEFAULT_ADDINNAME => "Panasonic Mewtocol";
        /// <summary>
        /// Header-only default tag list. Its columns name the per-tag fields used below: type
        /// selects the read/write branch, scale multiplies reads and divides writes, and addressEx
        /// expands one row into several consecutive tags.
        /// </summary>
        protected override string CSV_DEFAULT_CONTENT => "disable,name,description,address,type,length,default,scale,addressEx\n";

        public Mewtocol(CommandLineOption _cmdline, ILogger<Mewtocol> _logger, IHostApplicationLifetime _appLifetime)
            : base(_cmdline, _logger, _appLifetime)
        {
        }

        /// <summary>
        /// Connected clients keyed by task id. Entries are added only after ConnectServer succeeds,
        /// and StopDevices uses them to close every connection. TryAdd keeps the first client if
        /// two tasks share an id.
        /// </summary>
        ConcurrentDictionary<string, PanasonicMewtocolOverTcp> panasonicMewtocolNetList = new ConcurrentDictionary<string, PanasonicMewtocolOverTcp>();

        /// <summary>
        /// Read sets this to true whenever it builds at least one TagData. ProcessRead clears it
        /// before each Read call and checks it right after. Because it is thread-static, each
        /// polling thread has its own flag, so the clear, read and check sequence must stay on the
        /// thread that runs the synchronous Read.
        /// </summary>
        [ThreadStatic]
        private static bool readHadSuccess;

        protected override void InitializeLicense()
        {
            // Registers the authorization string with the HslCommunication library. If the library
            // rejects it, only an error is logged and startup continues.
            if (!Authorization.SetAuthorizationCode("YOUR_HSL_AUTHORIZATION_CODE"))
                status.LogError("Authorization failed! The current program only run for 8 hours every time it is started");
        }

        /// <summary>
        /// Called once per successfully connected device from StartTask; client is the
        /// PanasonicMewtocolOverTcp created there.
        /// </summary>
        protected override void IOBuilder(object client, MewtocolConfigTask task, CancellationToken token)
        {
            // Must run before the read action is registered. ProcessRead relies on batchTagNames
            // and the precomputed ranges to decide which tags are bulk-read and which fall through
            // to per-tag reads.
            ProcessBatch(task);  // Precompute batch lists once per device

            PanasonicMewtocolOverTcp mewtocolnet = (PanasonicMewtocolOverTcp)client;

            // TriggerTask is given a delegate that runs one full read cycle (batches, per-tag
            // reads, circuit-breaker update) each time the base driver fires it.
            TriggerTask(task, token, () =>
            {
                ProcessRead(mewtocolnet, task, token);
            });

            // WriteProcess supplies a name-to-value map of requested writes. ProcessWrite matches
            // those names against the task's tags and converts each value to the tag's type.
            WriteProcess(task, token, (name2val) =>
            {
                ProcessWrite(mewtocolnet, task, name2val, token);
            });
        }

        /// <summary>
        /// Returns true only when the url parses, the port is at most 65535, ConnectServer succeeds
        /// and IOBuilder has been wired. Every other path logs and returns false without storing a
        /// client.
        /// </summary>
        protected override bool StartTask(MewtocolConfigTask x, CancellationToken token)
        {
            // The url must yield a non-empty ip and a port no higher than 65535; otherwise the
            // invalid-address warning is logged and no client is built.
            if (Common.ReadServerSetting(x.url, out var ip, out var port, 3881) && ip.Any() && port <= 65535)
            {
                try
                {
                    PanasonicMewtocolOverTcp mewtocolnet = new PanasonicMewtocolOverTcp(ip, port, 238);
                    mewtocolnet.Station = x.station;
                    // Convert.ToInt32 throws on a timeout that cannot be converted to an int. The
                    // catch below turns that into a logged exception and a false result.
                    mewtocolnet.ConnectTimeOut = Convert.ToInt32(x.timeout);
                    // The connection is attempted once here. A failed result is logged with the
                    // library's message and the task is not started.
                    OperateResult connect = mewtocolnet.ConnectServer();
                    if (connect.IsSuccess)
                    {
                        status.LogSuccess($"Successfully loaded Mewtocol IP at {x.url}.");
                        // The client is stored before IOBuilder runs, so StopDevices can close it
                        // even while its read and write callbacks are active.
                        panasonicMewtocolNetList.TryAdd(x.id, mewtocolnet);
                        IOBuilder(mewtocolnet, x, token);
                        return true;
                    }
                    else
                    {
                        status.LogWarning($"Failed loading Mewtocol at {x.url}.{connect.Message}");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from construction, property setting or connecting lands here,
                    // is logged with this message, and the method then returns false.
                    status.LogException(ex, $"Please use a valid station number.\nA valid station number of {x.id} needs to be non-negative integer.");
                }
            }
            else
            {
                status.LogWarning($"Failed to load Mewtocol. Invalid address {x.url}.");
            }
            return false;
        }

        /// <summary>
        /// Closes every client that reached panasonicMewtocolNetList; the dictionary itself keeps
        /// its entries.
        /// </summary>
        protected override void StopDevices()
        {
            status.LogInformation("Stopping Mewtocol...");
            if (panasonicMewtocolNetList.Any())
            {
                foreach (var item in panasonicMewtocolNetList)
                {
                    item.Value.ConnectClose();
                }
            }
        }

        /// <summary>
        /// Pre-compute batch lists and contiguous ranges once per device at startup.
        /// Tags are split by type into bool and numeric batches; other types are left to the per-tag read.
        /// Numeric tags are pre-padded for multi-register types and grouped into contiguous
        /// address ranges that can be read in bulk, avoiding per-tag overhead.
        /// </summary>
        void ProcessBatch(MewtocolConfigTask device)
        {
            /***** Pre-compute batch lists once per device at startup *****/
            device.boolBatch = new List<KeyValuePair<string, string>>();
            // All lists are recreated, so calling ProcessBatch again for the same task discards
            // the previous plan rather than appending to it.
            device.doubleBatch = new List<KeyValuePair<string, string>>();
            device.floatBatch = new List<KeyValuePair<string, string>>();
            device.int16Batch = new List<KeyValuePair<string, string>>();
            device.int32Batch = new List<KeyValuePair<string, string>>();
            device.int64Batch = new List<KeyValuePair<string, string>>();
            device.uint16Batch = new List<KeyValuePair<string, string>>();
            device.uint32Batch = new List<KeyValuePair<string, string>>();
            device.uint64Batch = new List<KeyValuePair<string, string>>();
            // Holds the name of every tag placed in a bool or numeric batch. ProcessRead skips
            // these names in its per-tag loop so no tag is read twice in one cycle.
            device.batchTagNames = new HashSet<string>();

            // Tags keep their configuration order within each list. ProcessNumericBatch later
            // pairs the i-th list entry with the i-th decoded value, so this order must match the
            // order of the padded addresses.
            device.dataVal.ForEach(x =>
            {
                // Type matching ignores case: 'Int32', 'INT' and 'int' all land in int32Batch.
                string typeLower = x.type.ToLower();
                if (typeLower == "bool" || typeLower == "boolean")
                    device.boolBatch.Add(new KeyValuePair<string, string>(x.name, x.address));
                else if (typeLower == "double" || typeLower == "real64")
                    device.doubleBatch.Add(new KeyValuePair<string, string>(x.name, x.address));
                else if (typeLower == "float" || typeLower == "real32")
                    device.floatBatch.Add(new KeyValuePair<string, string>(x.name, x.address));
                else if (typeLower == "int16" || typeLower == "short")
                    device.int16Batch.Add(new KeyValuePair<string, string>(x.name, x.address));
                else if (typeLower == "int32" || typeLower == "int")
                    device.int32Batch.Add(new KeyValuePair<string, string>(x.name, x.address));
                else if (typeLower == "int64" || typeLower == "long")
                    device.int64Batch.Add(new KeyValuePair<string, string>(x.name, x.address));
                else if (typeLower == "uint16" || typeLower == "ushort")
                    device.uint16Batch.Add(new KeyValuePair<string, string>(x.name, x.address));
                else if (typeLower == "uint32" || typeLower == "uint")
                    device.uint32Batch.Add(new KeyValuePair<string, string>(x.name, x.address));
                else if (typeLower == "uint64" || typeLower == "ulong")
                    device.uint64Batch.Add(new KeyValuePair<string, string>(x.name, x.address));
                else
                    return; // string/str/unsupported — handled per-tag loop
                // Reached only for batchable types, because the final else returns from the lambda
                // first. String, str and unknown types stay out of batchTagNames and are read by
                // Read.
                device.batchTagNames.Add(x.name);
            });

            /***** Pre-compute addresses + address index + contiguous ranges for each batch type *****/
            // Caches per-device: padded addresses, address lookup index, and range groupings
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
        /// Precompute a single address batch: pad addresses, build address index, and group contiguous ranges.
        /// </summary>
        (string[] paddedAddresses, Dictionary<string, int> addressIndex, List<(string startAddr, ushort count)> ranges) PrecomputeNumericPlan(List<KeyValuePair<string, string>> batch, int padCount)
        {
            // padCount is the number of registers added after the first one. ProcessBatch passes 3
            // for double and the 64-bit integers (4 registers, 8 bytes), 1 for float and the
            // 32-bit integers (2 registers, 4 bytes), and 0 for the 16-bit types.
            if (batch != null && batch.Any())
            {
                // Only the addresses are kept, and the i-th address still belongs to batch[i].
                // This is what lets the ReadBatch output be decoded in batch order.
                string[] raw = [.. batch.Select(kvp => kvp.Value)];
                // With padCount 1, ['D10','D20'] becomes ['D10','D11','D20','D21']. With padCount
                // 0 the raw array is used unchanged.
                string[] padded = padCount > 0 ? PadAddress(raw, padCount) : raw;
                // Maps each padded address to its position. ReadBatch uses it only to test
                // membership before scanning for every matching position.
                var addrIndex = BuildAddressIndex(padded);
                var groups = GroupContiguousRanges(padded);
                return (padded, addrIndex, groups);
            }
            // An empty or null batch yields empty arrays and lists, so ProcessNumericBatch returns
            // early for that type without issuing a request.
            return ([], [], []);
        }

        /// <summary>
        /// Build an address-to-index lookup from a flat string array.
        /// </summary>
        Dictionary<string, int> BuildAddressIndex(string[] addresses)
        {
            var map = new Dictionary<string, int>();
            // When an address repeats, the later index overwrites the earlier one. Lookups stay
            // correct because ReadBatch scans the full array for every position holding the
            // address.
            for (int i = 0; i < addresses.Length; i++)
                map[addresses[i]] = i;
            return map;
        }

        /// <summary>
        /// Group flat address strings into contiguous read ranges for bulk reads.
        /// Addresses of the form letters+number are sorted and grouped by prefix;
        /// any other address becomes a single-register group.
        /// </summary>
        /// <param name="addresses">Flat array of device addresses (pre-padded).</param>
        /// <param name="maxWordsPerGroup">Max registers per read request (255).</param>
        /// <param name="gapTolerance">Max gap size for group splitting (255).</param>
        /// <returns>Range groups as (startAddress, count) tuples.</returns>
        List<(string startAddr, ushort count)> GroupContiguousRanges(string[] addresses, int maxWordsPerGroup = 255, int gapTolerance = 255)
        {
            var ranges = new List<(string startAddr, ushort count)>();
            // Empty input gives no ranges and therefore no requests.
            if (addresses == null || addresses.Length == 0)
                return ranges;

            // Only pure letters-then-digits addresses such as D100 or DT200 are grouped. Anything
            // else, for example 'D100.1', passes through as its own one-register range.
            var match = new Regex(@"^([A-Za-z]+)(\d+)$");
            var parsed = new List<(string prefix, int num, string orig)>();
            foreach (var a in addresses)
            {
                var m = match.Match(a);
                // Unmatched addresses are appended immediately, so they appear in the result
                // before all grouped ranges.
                if (m.Success)
                    parsed.Add((m.Groups[1].Value, int.Parse(m.Groups[2].Value), a));
                else
                    ranges.Add((a, 1));
            }

            // Sorting by prefix and then by number puts neighbouring registers next to each other.
            // D and DT registers never share a range because the loop below requires equal
            // prefixes.
            var sorted = parsed.OrderBy(x => x.prefix).ThenBy(x => x.num).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                var cur = sorted[i];
                int startNum = cur.num;
                int endNum = cur.num;

                // Extends the current range while the next address has the same prefix, lies
                // within gapTolerance of the last included number and keeps the span under
                // maxWordsPerGroup. With the defaults, D100, D101, D103 and D110 all join to give
                // (D100, 11). D100 and D400 split, since 400 exceeds 100 + 1 + 255 and the span of
                // 300 is not under 255.
                while (i + 1 < sorted.Count
                       && sorted[i + 1].prefix == cur.prefix
                       && sorted[i + 1].num <= endNum + 1 + gapTolerance
                       && (sorted[i + 1].num - startNum) < maxWordsPerGroup)
                {
                    i++;
                    endNum = sorted[i].num;
                }

                // The count runs from the first to the last included number, gaps included, so
                // (D100, 11) reads eleven registers even if only four are wanted. The span check
                // keeps the count at or below 255, so it fits the ushort.
                ranges.Add(($"{cur.prefix}{startNum}", (ushort)(endNum - startNum + 1)));
            }

            return ranges;
        }

        /// <summary>
        /// Expand tags that span multiple registers (int32 ×2, int64 ×4, float ×2, etc.)
        /// into individual consecutive addresses, so that each register maps to one index
        /// and the batches stay contiguous for bulk reads.
        /// </summary>
        string[] PadAddress(string[] addresses, int count)
        {
            // Output follows input order: each address contributes count + 1 consecutive entries
            // before the next address starts.
            List<string> padArray = new List<string>();
            // The pattern is unanchored. It takes the leading non-digits and the first digit run,
            // so 'D100.1' pads from D100 and text after the digits is dropped. An address without
            // digits contributes no entries.
            Regex pattern = new Regex(@"([^\d]*)(\d+)");
            foreach (var item in addresses)
            {
                var match = pattern.Match(item);
                if (match.Success)
                {
                    var left = match.Groups[1].Value;
                    var right = int.Parse(match.Groups[2].Value);
                    // n runs from 0 to count inclusive, so count 3 turns DT50 into DT50, DT51,
                    // DT52 and DT53.
                    for (int n = 0; n <= count; n++)
                    {
                        padArray.Add((left + (right + n)).ToString());
                    }
                }
            }
            return padArray.ToArray();
        }

        /// <summary>
        /// Execute a bulk read over contiguous address ranges and de-interleave into target positions.
        ///
        /// Each range group becomes one request via PanasonicMewtocolOverTcp.Read().
        ///
        /// De-interleaving: for each range, the address of every register is rebuilt from the
        /// range's letter prefix and number, and its two bytes are copied to the position found
        /// in the address index. Registers not in the index are skipped.
        /// </summary>
        /// <param name="device">Panasonic client to read from.</param>
        /// <param name="addresses">Flat addresses (one per register), pre-padded with trailing registers.</param>
        /// <param name="ranges">Pre-computed (startAddress, count) groups from GroupContiguousRanges().</param>
        /// <param name="addressIndex">Pre-built address → index lookup from BuildAddressIndex().</param>
        /// <returns>Byte array of size addresses.Length * 2, with values at the positions matching addresses.</returns>
        OperateResult<byte[]> ReadBatch(PanasonicMewtocolOverTcp device, string[] addresses, List<(string startAddr, ushort count)> ranges, Dictionary<string, int> addressIndex)
        {
            // Two bytes per listed address. Positions that no range covers keep their zero bytes.
            byte[] buffer = new byte[addresses.Length * 2];
            // Uses the same letters-then-digits shape as GroupContiguousRanges, so ranges built
            // there parse back into a prefix and a base number here.
            var regex = new Regex(@"^([A-Za-z]+)(\d+)$");

            foreach (var (startAddr, count) in ranges)
            {
                // One request per range. The result holds count registers of two bytes each,
                // starting at startAddr.
                var result = device.Read(startAddr, count);
                // The first failed range abandons the whole batch, discarding the bytes already
                // copied from earlier ranges.
                if (!result.IsSuccess)
                    return OperateResult.CreateFailedResult<byte[]>(result);

                // Parse start address once per range, then compute full address
                // from base + offset via string concatenation
                var m = regex.Match(startAddr);
                // A non-matching start address was given count 1 by GroupContiguousRanges, so the
                // else branch copies at most the first two response bytes into each position
                // holding that address.
                if (m.Success)
                {
                    var prefix = m.Groups[1].Value;
                    var baseNum = int.Parse(m.Groups[2].Value);

                    // Example: range (D100, 11) with addresses ['D105','D106','D100']. i = 5
                    // builds D105, found at k = 0, so response bytes 10–11 go to buffer bytes 0–1.
                    // i = 0 copies bytes 0–1 to buffer bytes 4–5. D101–D104 and D107–D110 are not
                    // in the index and are skipped.
                    for (int i = 0; i < count; i++)
                    {
                        var fullAddr = $"{prefix}{baseNum + i}";
                        // Every position holding the address is filled, so duplicate addresses in
                        // the list all receive the same register.
                        if (addressIndex.ContainsKey(fullAddr))
                            for (int k = 0; k < addresses.Length; k++)
                                if (addresses[k] == fullAddr)
                                    Array.Copy(result.Content, i * 2, buffer, k * 2, 2);
                    }
                }
                else
                {
                    // Non-standard address: look up the start address only
                    if (addressIndex.ContainsKey(startAddr))
                        for (int k = 0; k < addresses.Length; k++)
                            if (addresses[k] == startAddr)
                                Array.Copy(result.Content, 0, buffer, k * 2, Math.Min(result.Content.Length, 2));
                }
            }

            // Reached only when every range was read successfully; callers decode the buffer by
            // position.
            return OperateResult.CreateSuccessResult(buffer);
        }

        /// <summary>
        /// Read all batched tags via batch reads: bool, double, float, int16, int32, int64, uint16, uint32, uint64.
        /// String tags remain per-tag.
        /// </summary>
        bool ProcessBatchReads(PanasonicMewtocolOverTcp device, MewtocolConfigTask task)
        {
            // Set when at least one batch, bool or numeric, reads successfully. The local
            // ProcessNumericBatch writes to it through the closure, so the returned value covers
            // all nine batches.
            bool hadSuccess = false;

            /***** Bool batch — read all in one request *****/
            if (task.boolBatch != null && task.boolBatch.Any())
            {
                try
                {
                    // Bit tags are addressed as word.bit, and taking the text before the first dot
                    // leaves the word register. Distinct then reads each word only once, even when
                    // several bits share it.
                    string[] addrs = [.. task.boolBatch.Select(kvp => kvp.Value.Split('.')[0])]; // D100.0→D100, D100.1→D100
                    // Unlike the numeric batches, the bool plan (unique words, index and ranges)
                    // is rebuilt on every cycle from boolBatch.
                    var unique = addrs.Distinct().ToArray();
                    var addrIndex = BuildAddressIndex(unique);
                    var ranges = GroupContiguousRanges(unique);
                    var result = ReadBatch(device, unique, ranges, addrIndex);
                    if (result.IsSuccess)
                    {
                        hadSuccess = true;
                        var parsed = new Dictionary<string, bool[]>();
                        // Word j of unique sits at bytes 2j and 2j+1 of the buffer. The loop walks
                        // those pairs in order, and TransBool expands each pair into a 16-element
                        // bool array.
                        int offset = 0;
                        foreach (var addr in unique)
                        {
                            if (offset + 1 < result.Content.Length)
                            {
                                // The bit order inside the array is decided by the client's
                                // ByteTransform. The bit number from the tag address is used
                                // directly as an index into it.
                                var boolArray = device.ByteTransform.TransBool(new byte[] { result.Content[offset], result.Content[offset + 1] }, 0, 16);
                                parsed[addr] = boolArray;
                                offset += 2;
                            }
                        }
                        foreach (var kvp in task.boolBatch)
                        {
                            var parts = kvp.Value.Split('.');
                            TagData state;
                            // For 'D100.3', bit 3 of D100 is used if that word was read and 3 is
                            // below the array length. Otherwise a two-part address yields false,
                            // and a plain 'D100' yields bit 0 of its word.
                            if (parts.Length == 2 && parsed.ContainsKey(parts[0]) && int.TryParse(parts[1], out int bitIdx) && bitIdx < parsed[parts[0]].Length)
                                state = new TagData(kvp.Key, DateTime.Now, parsed[parts[0]][bitIdx]);
                            else
                                state = new TagData(kvp.Key, DateTime.Now, parts.Length == 1 && parsed.ContainsKey(parts[0]) && parsed[parts[0]][0]);
                            // When config.update is set, values go to store.Write; otherwise they
                            // go straight to tags.Set. ProcessNumericBatch and Read make the same
                            // choice.
                            if (config.update != null) store.Write(state);
                            else tags.Set(state);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends the bool batch for this cycle, but the numeric batches
                    // below still run.
                    status.LogError($"Failed to read bool batch. {ex.Message}");
                }
            }

            /***** Typed batches (double, float, int16, int32, int64, uint16, uint32, uint64) *****/
            // Each is read with a single ReadBatch() call using pre-computed addresses and range groups,
            // then transformed to the target C# type in one array operation.

            ProcessNumericBatch(task.doubleBatch, task.doublePaddedAddresses, task.doubleRanges, task.doubleAddressIndex,
                (byte[] c, int s, int l) => device.ByteTransform.TransDouble(c, s, l));
            // Each transform decodes batch.Count values starting at byte 0. The addresses were
            // padded to the type's width (8 bytes for double and 64-bit, 4 for float and 32-bit, 2
            // for 16-bit), so value i starts at byte i times that width and lines up with batch
            // entry i.
            ProcessNumericBatch(task.floatBatch, task.floatPaddedAddresses, task.floatRanges, task.floatAddressIndex,
                (byte[] c, int s, int l) => device.ByteTransform.TransSingle(c, s, l));
            ProcessNumericBatch(task.int16Batch, task.int16Addresses, task.int16Ranges, task.int16AddressIndex,
                (byte[] c, int s, int l) => device.ByteTransform.TransInt16(c, s, l));
            ProcessNumericBatch(task.int32Batch, task.int32PaddedAddresses, task.int32Ranges, task.int32AddressIndex,
                (byte[] c, int s, int l) => device.ByteTransform.TransInt32(c, s, l));
            ProcessNumericBatch(task.int64Batch, task.int64PaddedAddresses, task.int64Ranges, task.int64AddressIndex,
                (byte[] c, int s, int l) => device.ByteTransform.TransInt64(c, s, l));
            ProcessNumericBatch(task.uint16Batch, task.uint16Addresses, task.uint16Ranges, task.uint16AddressIndex,
                (byte[] c, int s, int l) => device.ByteTransform.TransUInt16(c, s, l));
            ProcessNumericBatch(task.uint32Batch, task.uint32PaddedAddresses, task.uint32Ranges, task.uint32AddressIndex,
                (byte[] c, int s, int l) => device.ByteTransform.TransUInt32(c, s, l));
            ProcessNumericBatch(task.uint64Batch, task.uint64PaddedAddresses, task.uint64Ranges, task.uint64AddressIndex,
                (byte[] c, int s, int l) => device.ByteTransform.TransUInt64(c, s, l));

            // A local function that shares device, task and hadSuccess with the enclosing method.
            // T is the element type produced by the transform.
            void ProcessNumericBatch<T>(List<KeyValuePair<string, string>> batch, string[] addresses,
                List<(string startAddr, ushort count)> ranges, Dictionary<string, int> addrIndex,
                Func<byte[], int, int, T[]> transform, double scale = 1)
            {
                // A null range list or an empty batch skips the type entirely, without a request.
                if (batch == null || !batch.Any() || ranges == null)
                    return;
                try
                {
                    // All ranges of this type are requested. If any request fails, no tag of this
                    // type is updated this cycle and the failure message is logged.
                    var result = ReadBatch(device, addresses, ranges, addrIndex);
                    if (result.IsSuccess)
                    {
                        hadSuccess = true;
                        var values = transform(result.Content, 0, batch.Count);
                        for (int i = 0; i < batch.Count; i++)
                        {
                            // Looks up the scale by tag name in dataVal, taking the first match.
                            // The multiplication happens at runtime through dynamic, and the
                            // product is cast back to T. Example: with scale 2, a raw int16 value
                            // of 250 is stored as short 500.
                            TagData tag = new TagData(batch[i].Key, DateTime.Now, (T)(dynamic)(task.dataVal.First(x => x.name == batch[i].Key).scale * (dynamic)values[i]));
                            if (config.update != null) store.Write(tag);
                            else tags.Set(tag);
                        }
                    }
                    else
                    {
                        status.LogError($"Failed to read batch. {result.Message}");
                    }
                }
                catch (Exception ex)
                {
                    status.LogError($"Failed to read batch. {ex.Message}");
                }
            }

            // False means no batch read succeeded. ProcessRead can still set its own flag from the
            // per-tag reads.
            return hadSuccess;
        }

        /// <summary>
        /// Per-tag read fallback for non-batchable types (strings) and tags not covered by batch reads.
        /// </summary>
        void Read(PanasonicMewtocolOverTcp PanasonicMewtocolNet, CancellationToken token, List<MewtocolConfigData> demand)
        {

            // Reads every tag in demand with one request each, using the client's typed method for
            // the tag's type. Failures are logged per tag and do not stop the remaining tags.
            demand.ForEach(x =>
             {
                 TagData tag = null;

                 // ToLower combined with a case-insensitive compare matches the type name
                 // regardless of case. The accepted aliases are the same as in ProcessBatch.
                 if (string.Compare(x.type.ToLower(), "bool", true) == 0 || string.Compare(x.type.ToLower(), "boolean", true) == 0)
                 {
                     try
                     {
                         var result = PanasonicMewtocolNet.ReadBool(x.address.ToString());
                         if (result.IsSuccess)
                         {
                             tag = new TagData(x.name, DateTime.Now, (bool)result.Content);
                         }
                         else
                         {
                             // Error code 10000 gets a message about the address format; any other
                             // failure logs the library's message. Every typed branch below
                             // follows the same pattern.
                             if (result.ErrorCode == 10000)
                             {
                                 status.LogError($"Please enter the correct format of address ({x.address.ToString()}).");
                             }
                             else
                             {
                                 status.LogError($"Failed to read from address {x.address.ToString()}. {result.Message}");
                             }
                         }
                     }
                     catch (Exception ex)
                     {
                         status.LogException(ex, $"Failed to read from address {x.address.ToString()}.");
                     }
                 }
                 else if (string.Compare(x.type.ToLower(), "double", true) == 0 || string.Compare(x.type.ToLower(), "real64", true) == 0)
                 {
                     try
                     {
                         var result = PanasonicMewtocolNet.ReadDouble(x.address.ToString());
                         if (result.IsSuccess)
                         {
                             // Each numeric branch multiplies the value by the tag's scale and
                             // casts the product back to the tag's type before building the
                             // TagData.
                             tag = new TagData(x.name, DateTime.Now, (double)(x.scale * result.Content));
                         }
                         else
                         {
                             if (result.ErrorCode == 10000)
                             {
                                 status.LogError($"Please enter the correct format of address ({x.address.ToString()}).");
                             }
                             else
                             {
                                 status.LogError($"Failed to read from address {x.address.ToString()}. {result.Message}");
                             }
                         }
                     }
                     catch (Exception ex)
                     {
                         status.LogException(ex, $"Failed to read from address {x.address.ToString()}.");
                     }
                 }
                 else if (string.Compare(x.type.ToLower(), "float", true) == 0 || string.Compare(x.type.ToLower(), "real32", true) == 0)
                 {
                     try
                     {
                         var result = PanasonicMewtocolNet.ReadFloat(x.address.ToString());
                         if (result.IsSuccess)
                         {
                             tag = new TagData(x.name, DateTime.Now, (float)(x.scale * result.Content));
                         }
                         else
                         {
                             if (result.ErrorCode == 10000)
                             {
                                 status.LogError($"Please enter the correct format of address ({x.address.ToString()}).");
                             }
                             else
                             {
                                 status.LogError($"Failed to read from address {x.address.ToString()}. {result.Message}");
                             }
                         }
                     }
                     catch (Exception ex)
                     {
                         status.LogException(ex, $"Failed to read from address {x.address.ToString()}.");
                     }
                 }
                 else if (string.Compare(x.type.ToLower(), "int16", true) == 0 || string.Compare(x.type.ToLower(), "short", true) == 0)
                 {
                     try
                     {
                         var result = PanasonicMewtocolNet.ReadInt16(x.address.ToString());
                         if (result.IsSuccess)
                         {
                             tag = new TagData(x.name, DateTime.Now, (short)(x.scale * result.Content));
                         }
                         else
                         {
                             if (result.ErrorCode == 10000)
                             {
                                 status.LogError($"Please enter the correct format of address ({x.address.ToString()}).");
                             }
                             else
                             {
                                 status.LogError($"Failed to read from address {x.address.ToString()}. {result.Message}");
                             }
                         }
                     }
                     catch (Exception ex)
                     {
                         status.LogException(ex, $"Failed to read from address {x.address.ToString()}");
                     }
                 }
                 else if (string.Compare(x.type.ToLower(), "int32", true) == 0 || string.Compare(x.type.ToLower(), "int", true) == 0)
                 {
                     try
                     {
                         var result = PanasonicMewtocolNet.ReadInt32(x.address.ToString());
                         if (result.IsSuccess)
                         {
                             tag = new TagData(x.name, DateTime.Now, (int)(x.scale * result.Content));
                         }
                         else
                         {
                             if (result.ErrorCode == 10000)
                             {
                                 status.LogError($"Please enter the correct format of address ({x.address.ToString()}).");
                             }
                             else
                             {
                                 status.LogError($"Failed to read from address {x.address.ToString()}. {result.Message}");
                             }
                         }
                     }
                     catch (Exception ex)
                     {
                         status.LogException(ex, $"Failed to read from address {x.address.ToString()}");
                     }
                 }
                 else if (string.Compare(x.type.ToLower(), "int64", true) == 0 || string.Compare(x.type.ToLower(), "long", true) == 0)
                 {
                     try
                     {
                         var result = PanasonicMewtocolNet.ReadInt64(x.address.ToString());
                         if (result.IsSuccess)
                         {
                             tag = new TagData(x.name, DateTime.Now, (long)(x.scale * result.Content));
                         }
                         else
                         {
                             if (result.ErrorCode == 10000)
                             {
                                 status.LogError($"Please enter the correct format of address ({x.address.ToString()}).");
                             }
                             else
                             {
                                 status.LogError($"Failed to read from address {x.address.ToString()}. {result.Message}");
                             }
                         }
                     }
                     catch (Exception ex)
                     {
                         status.LogException(ex, $"Failed to read from address {x.address.ToString()}");
                     }
                 }
                 else if (string.Compare(x.type.ToLower(), "uint16", true) == 0 || string.Compare(x.type.ToLower(), "ushort", true) == 0)
                 {
                     try
                     {
                         var result = PanasonicMewtocolNet.ReadUInt16(x.address.ToString());
                         if (result.IsSuccess)
                         {
                             tag = new TagData(x.name, DateTime.Now, (ushort)(x.scale * result.Content));
                         }
                         else
                         {
                             if (result.ErrorCode == 10000)
                             {
                                 status.LogError($"Please enter the correct format of address ({x.address.ToString()}).");
                             }
                             else
                             {
                                 status.LogError($"Failed to read from address {x.address.ToString()}. {result.Message}");
                             }
                         }
                     }
                     catch (Exception ex)
                     {
                         status.LogException(ex, $"Failed to read from address {x.address.ToString()}");
                     }
                 }
                 else if (string.Compare(x.type.ToLower(), "uint32", true) == 0 || string.Compare(x.type.ToLower(), "uint", true) == 0)
                 {
                     try
                     {
                         var result = PanasonicMewtocolNet.ReadUInt32(x.address.ToString());
                         if (result.IsSuccess)
                         {
                             tag = new TagData(x.name, DateTime.Now, (uint)(x.scale * result.Content));
                         }
                         else
                         {
                             if (result.ErrorCode == 10000)
                             {
                                 status.LogError($"Please enter the correct format of address ({x.address.ToString()}).");
                             }
                             else
                             {
                                 status.LogError($"Failed to read from address {x.address.ToString()}. {result.Message}");
                             }
                         }
                     }
                     catch (Exception ex)
                     {
                         status.LogException(ex, $"Failed to read form address {x.address.ToString()}");
                     }
                 }
                 else if (string.Compare(x.type.ToLower(), "uint64", true) == 0 || string.Compare(x.type.ToLower(), "ulong", true) == 0)
                 {
                     try
                     {
                         var result = PanasonicMewtocolNet.ReadUInt64(x.address.ToString());
                         if (result.IsSuccess)
                         {
                             tag = new TagData(x.name, DateTime.Now, (ulong)(x.scale * result.Content));
                         }
                         else
                         {
                             if (result.ErrorCode == 10000)
                             {
                                 status.LogError($"Please enter the correct format of address ({x.address.ToString()}).");
                             }
                             else
                             {
                                 status.LogError($"Failed to read from address {x.address.ToString()}. {result.Message}");
                             }
                         }
                     }
                     catch (Exception ex)
                     {
                         status.LogException(ex, $"Failed to read from address {x.address.ToString()}");
                     }
                 }
                 else if (string.Compare(x.type.ToLower(), "string", true) == 0 || string.Compare(x.type.ToLower(), "str", true) == 0)
                 {
                     try
                     {
                         // The configured length is converted to UInt16 for the request. A
                         // negative length throws OverflowException, which the filtered catch
                         // below reports as an invalid length.
                         var result = PanasonicMewtocolNet.ReadString(x.address.ToString(), Convert.ToUInt16(x.length), Encoding.UTF8);
                         if (result.IsSuccess)
                         {
                             object buffer = new object();
                             // NUL characters are removed, so a reply of 'AB\0\0' becomes 'AB'. A
                             // reply without NULs is kept as returned.
                             if (result.Content.ToString().Contains("\0"))
                             {
                                 buffer = result.Content.ToString().Replace("\0", "");
                             }
                             else
                             {
                                 buffer = result.Content;
                             }
                             tag = new TagData(x.name, DateTime.Now, buffer);
                         }
                         else
                         {
                             if (result.ErrorCode == 10000)
                             {
                                 status.LogError($"Please enter the correct format of address ({x.address.ToString()}).");
                             }
                             else
                             {
                                 status.LogError($"Failed to read from address {x.address.ToString()}. {result.Message}");
                             }
                         }
                     }
                     catch (OverflowException ex) when (x.length < 0)
                     {
                         // Reached only when the length is negative; any other overflow falls
                         // through to the general catch.
                         status.LogException(ex, $"Please use a valid data length.\nA valid data length of ({x.name}) needs to be non-negative integer.");
                     }
                     catch (Exception ex)
                     {
                         status.LogException(ex, $"Failed to read from address {x.address.ToString()}");
                     }
                 }
                 else
                 {
                     // An unknown type produces no read and no tag; only this error is logged.
                     status.LogError($"Failed to read from the tag name({x.name}) of {x.address.ToString()} with the type of ({x.type}).");
                 }

                 // A non-null tag marks this Read call as having at least one success, which
                 // ProcessRead passes on to the circuit breaker.
                 if (tag != null)
                 {
                     readHadSuccess = true;
                 }

                 // Runs once for every demand entry, whatever the outcome of its read.
                 if (config.update != null)
                 {
                     store.Write(tag);
                 }
                 else
                 {
                     tags.Set(tag);
                 }
             });
        }

        /// <summary>
        /// Circuit breaker logic: track consecutive fail cycles. If all reads fail
        /// for CIRCUIT_BREAKER_THRESHOLD consecutive cycles, suspend reading for
        /// CIRCUIT_BREAKER_RECOVERY_MS then retry once. On success, resume normal polling.
        /// </summary>
        void UpdateCircuitBreaker(MewtocolConfigTask device, bool hadSuccess)
        {
            // Any success closes the breaker and zeroes the counter, so failures only accumulate
            // while they are consecutive.
            if (hadSuccess)
            {
                if (device.circuitOpen)
                {
                    // Recovery: target is back online
                    device.circuitOpen = false;
                    status.LogSuccess($"Target {device.url} recovered, resuming normal polling.");
                }
                device.consecutiveFailures = 0;
            }
            else
            {
                // With threshold 3, failed cycles raise the counter to 1 and then 2 while polling
                // continues. The third failure opens the breaker and records the time. ProcessRead
                // then skips cycles for 30 s without calling this method, so the counter stays at
                // 3 until the recovery attempt.
                device.consecutiveFailures++;
                // The !circuitOpen check logs the suspension once. A failed recovery attempt takes
                // the else branch, which only moves the open time forward.
                if (device.consecutiveFailures >= CIRCUIT_BREAKER_THRESHOLD && !device.circuitOpen)
                {
                    device.circuitOpen = true;
                    device.circuitOpenedAt = DateTime.Now;
                    status.LogWarning($"Target {device.url} unreachable after {CIRCUIT_BREAKER_THRESHOLD} cycles. Polling suspended for {CIRCUIT_BREAKER_RECOVERY_MS / 1000}s.");
                }
                else if (device.circuitOpen)
                {
                    // Still open — reset timer so next retry happens after recovery period
                    device.circuitOpenedAt = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Main read loop: iterate all tags in demand list and read each one.
        /// </summary>
        void ProcessRead(PanasonicMewtocolOverTcp PanasonicMewtocolNet, MewtocolConfigTask device, CancellationToken token)
        {
            // Circuit breaker check: skip reads if target is unreachable
            if (device.circuitOpen)
            {
                // Inside the recovery period the cycle returns before any I/O and before
                // UpdateCircuitBreaker, so neither the counter nor the timestamp changes. After
                // the period, one full cycle runs: a failure pushes circuitOpenedAt forward by
                // another period, and a success closes the breaker.
                if ((DateTime.Now - device.circuitOpenedAt).TotalMilliseconds < CIRCUIT_BREAKER_RECOVERY_MS)
                    return;
                // Attempt recovery: try one read cycle
                status.LogInformation($"Circuit breaker recovery attempt for {device.url}...");
            }

            // Becomes true if any batch or any per-tag Read produced a value, so a single good tag
            // keeps the breaker closed.
            bool hadSuccess = false;

            // Batch reads first — one call per type
            if (device.batchTagNames != null && device.batchTagNames.Any())
            {
                // Bulk reads run first. Only tags absent from batchTagNames are handled in the
                // loop below.
                hadSuccess = ProcessBatchReads(PanasonicMewtocolNet, device);
            }

            device.dataVal.ForEach(x =>
            {
                // Skip tags already handled by batch reads
                if (device.batchTagNames != null && device.batchTagNames.Contains(x.name))
                    return;

                List<MewtocolConfigData> demand = new List<MewtocolConfigData>();

                // A non-zero addressEx replaces the tag with its expansion from ExpandTag
                // ('tag.0', 'tag.1', ...). A negative value gives an empty list, so nothing is
                // read for that tag.
                if (x.addressEx != 0)
                {
                    demand = ExpandTag(x);
                }
                else
                {
                    demand.Add(x);
                }

                if (demand.Any())
                {
                    // Cleared before each Read so the flag reflects only this tag's demand. Read
                    // sets it on the same thread.
                    readHadSuccess = false;
                    Read(PanasonicMewtocolNet, token, demand);
                    if (readHadSuccess)
                        hadSuccess = true;
                }
            });

            // Called once per executed cycle, after all reads, with their combined outcome.
            UpdateCircuitBreaker(device, hadSuccess);
        }

        /// <summary>
        /// Write tags that have set values. Tags with no name2value entry are skipped.
        /// Type-specific writes: convert to correct C# type, apply inverse scale, write via Mewtocol.
        /// </summary>
        void ProcessWrite(PanasonicMewtocolOverTcp panasonicMewtocolNet, MewtocolConfigTask device, Dictionary<string, object> name2value, CancellationToken token)
        {
            // Only tags named in the write request are considered; requested names without a
            // matching tag are ignored.
            var list = device.dataVal
                .Where(x => name2value.ContainsKey(x.name))
                .ToList();
            foreach (var x in list)
            {
                // Cancellation is checked before each tag. A cancelled token stops the writes
                // still pending but never interrupts one already in progress.
                if (token.IsCancellationRequested)
                    return;
                // Types outside the listed aliases match no branch and are skipped without a log
                // entry.
                if (name2value.TryGetValue(x.name, out object obj))
                {
                    // write vals to device
                    if (string.Compare(x.type.ToLower(), "bool", true) == 0 || string.Compare(x.type.ToLower(), "boolean", true) == 0)
                    {
                        try
                        {
                            // Convert.ToBoolean accepts values such as true, "True" or non-zero
                            // numbers. A value it cannot convert throws, and the exception is
                            // logged like a failed write.
                            var result = panasonicMewtocolNet.Write(x.address, Convert.ToBoolean(obj));
                            if (!result.IsSuccess)
                            {
                                status.LogError($"Failed to write address {x.address}.{result.Message}");
                            }
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, $"Failed to write address {x.address}");
                        }
                    }
                    else if (string.Compare(x.type.ToLower(), "double", true) == 0 || string.Compare(x.type.ToLower(), "real64", true) == 0)
                    {
                        try
                        {
                            // Writes divide by the scale, the inverse of reads: with scale 2, a
                            // requested 500 writes 250. A scale of 0 writes 0 instead of dividing.
                            var result = panasonicMewtocolNet.Write(x.address, (double)(x.scale != 0 ? Convert.ToDouble(obj) / x.scale : 0));
                            if (!result.IsSuccess)
                            {
                                status.LogError($"Failed to write address {x.address}.{result.Message}");
                            }
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, $"Failed to write address {x.address}");
                        }
                    }
                    else if (string.Compare(x.type.ToLower(), "float", true) == 0 || string.Compare(x.type.ToLower(), "real32", true) == 0)
                    {
                        try
                        {
                            // The value is converted with Convert.ToSingle and divided in single
                            // precision before being written as a float.
                            var result = panasonicMewtocolNet.Write(x.address, (float)(x.scale != 0 ? Convert.ToSingle(obj) / x.scale : 0));
                            if (!result.IsSuccess)
                            {
                                status.LogError($"Failed to write address {x.address}.{result.Message}");
                            }
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, $"Failed to write address {x.address}");
                        }
                    }
                    else if (string.Compare(x.type.ToLower(), "int16", true) == 0 || string.Compare(x.type.ToLower(), "short", true) == 0)
                    {
                        try
                        {
                            // Convert.ToInt16 rounds the quotient to the nearest integer, with
                            // halves going to even (2.5 becomes 2). It throws OverflowException
                            // outside the short range, and the catch logs that as a failed write.
                            // The other integer branches behave the same way for their own ranges.
                            var result = panasonicMewtocolNet.Write(x.address, Convert.ToInt16(x.scale != 0 ? Convert.ToDouble(obj) / x.scale : 0));
                            if (!result.IsSuccess)
                            {
                                status.LogError($"Failed to write address {x.address}.{result.Message}");
                            }
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, $"Failed to write address {x.address}");
                        }
                    }
                    else if (string.Compare(x.type.ToLower(), "int32", true) == 0 || string.Compare(x.type.ToLower(), "int", true) == 0)
                    {
                        try
                        {
                            var result = panasonicMewtocolNet.Write(x.address, Convert.ToInt32(x.scale != 0 ? Convert.ToDouble(obj) / x.scale : 0));
                            if (!result.IsSuccess)
                            {
                                status.LogError($"Failed to write address {x.address}.{result.Message}");
                            }
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, $"Failed to write address {x.address}");
                        }
                    }
                    else if (string.Compare(x.type.ToLower(), "int64", true) == 0 || string.Compare(x.type.ToLower(), "long", true) == 0)
                    {
                        try
                        {
                            var result = panasonicMewtocolNet.Write(x.address, Convert.ToInt64(x.scale != 0 ? Convert.ToDouble(obj) / x.scale : 0));
                            if (!result.IsSuccess)
                            {
                                status.LogError($"Failed to write address {x.address}.{result.Message}");
                            }
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, $"Failed to write address {x.address}");
                        }
                    }
                    else if (string.Compare(x.type.ToLower(), "uint16", true) == 0 || string.Compare(x.type.ToLower(), "ushort", true) == 0)
                    {
                        try
                        {
                            var result = panasonicMewtocolNet.Write(x.address, Convert.ToUInt16(x.scale != 0 ? Convert.ToDouble(obj) / x.scale : 0));
                            if (!result.IsSuccess)
                            {
                                status.LogError($"Failed to write address {x.address}.{result.Message}");
                            }
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, $"Failed to write address {x.address}");
                        }
                    }
                    else if (string.Compare(x.type.ToLower(), "uint32", true) == 0 || string.Compare(x.type.ToLower(), "uint", true) == 0)
                    {
                        try
                        {
                            var result = panasonicMewtocolNet.Write(x.address, Convert.ToUInt32(x.scale != 0 ? Convert.ToDouble(obj) / x.scale : 0));
                            if (!result.IsSuccess)
                            {
                                status.LogError($"Failed to write address {x.address}.{result.Message}");
                            }
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, $"Failed to write address {x.address}");
                        }
                    }
                    else if (string.Compare(x.type.ToLower(), "uint64", true) == 0 || string.Compare(x.type.ToLower(), "ulong", true) == 0)
                    {
                        try
                        {
                            var result = panasonicMewtocolNet.Write(x.address, Convert.ToUInt64(x.scale != 0 ? Convert.ToDouble(obj) / x.scale : 0));
                            if (!result.IsSuccess)
                            {
                                status.LogError($"Failed to write address {x.address}.{result.Message}");
                            }
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, $"Failed to write address {x.address}");
                        }
                    }
                    else if (string.Compare(x.type.ToLower(), "string", true) == 0 || string.Compare(x.type.ToLower(), "str", true) == 0)
                    {
                        try
                        {
                            // The string is written as UTF-8 with the configured length; no scale
                            // applies.
                            var result = panasonicMewtocolNet.Write(x.address, Convert.ToString(obj), x.length, Encoding.UTF8);
                            if (!result.IsSuccess)
                            {
                                status.LogError($"Failed to write address {x.address}.{result.Message}");
                            }
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, $"Failed to write address {x.address}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a tag list from config.task. With Ex set, the list is the expanded addressEx tags
        /// of every task; otherwise it is input, appended once for each dataVal entry of the task.
        /// rtn is recreated for each task, so only the last task's list is returned, and an empty
        /// task list returns an empty list.
        /// </summary>
        public List<MewtocolConfigData> RandomChecker(List<MewtocolConfigData> input, bool Ex)
        {
            List<MewtocolConfigData> rtn = new List<MewtocolConfigData>();
            config.task.ForEach(setting =>
            {
                rtn = new List<MewtocolConfigData>();
                if (Ex)
                {
                    rtn = GetAddressEx();
                }
                else
                {
                    setting.dataVal.ForEach(x => {
                        foreach (var i in input)
                            rtn.Add(i);
                    });
                }
            });
            return rtn;

        }

        /// <summary>
        /// Returns the address of register n after the tag's base address, or null when addressEx
        /// is 0. The leading non-digits are kept and the first digit run is increased by n, so
        /// 'DT200' with n = 3 gives 'DT203'. Text after the first digit run is not carried over,
        /// and an address without digits makes Convert.ToInt32 throw FormatException.
        /// </summary>
        public string GetAddress(MewtocolConfigData input, int n)
        {
            string output = null;
            if (input.addressEx != 0)
            {
                string buffer = input.address;
                var m = Regex.Match(buffer, @"^([^\d]*)(\d+)");
                int num = Convert.ToInt32(m.Groups[2].Value);
                num = num + n;
                output = m.Groups[1].Value + num.ToString();
            }
            return output;
        }

        /// <summary>
        /// Builds addressEx copies of the tag, one per consecutive register. Each copy keeps type,
        /// scale, description, length and default, and has addressEx 0 so Read reads it directly.
        /// Zero or negative addressEx gives an empty list.
        /// </summary>
        private List<MewtocolConfigData> ExpandTag(MewtocolConfigData x)
        {
            List<MewtocolConfigData> rtn = new List<MewtocolConfigData>();
            for (int i = 0; i < x.addressEx; i++)
            {
                MewtocolConfigData buffer = new MewtocolConfigData();
                buffer.addressEx = 0;
                buffer.type = x.type;
                buffer.scale = x.scale;
                buffer.description = x.description;
                buffer.length = x.length;
                buffer.@default = x.@default;
                // Names get a zero-based suffix: 'temp' with addressEx 3 becomes 'temp.0',
                // 'temp.1' and 'temp.2', at the base address, base + 1 and base + 2. The step is
                // always one register, whatever the type.
                buffer.name = x.name + "." + i.ToString();
                buffer.address = GetAddress(x, i);
                rtn.Add(buffer);
            }
            return rtn;
        }

        /// <summary>
        /// Collects the expansions of every tag with non-zero addressEx across all tasks, in task
        /// order and then tag order. Tags with addressEx 0 are left out.
        /// </summary>
        public List<MewtocolConfigData> GetAddressEx()
        {
            List<MewtocolConfigData> rtn = new List<MewtocolConfigData>();
            config.task.ForEach(setting =>
            {
                setting.dataVal.ForEach(x =>
                {
                    if (x.addressEx != 0)
                    {
                        rtn.AddRange(ExpandTag(x));
                    }
                });
            });
            return rtn;
        }

        /// <summary>
        /// buffer accumulates the tags of every task seen so far, and RandomChecker is re-run after
        /// each task. The list from the last call is returned, or an empty list when there are no
        /// tasks.
        /// </summary>
        public List<MewtocolConfigData> GetDemandList(bool Ex)
        {
            List<MewtocolConfigData> buffer = new List<MewtocolConfigData>();
            List<MewtocolConfigData> demandtag = new List<MewtocolConfigData>();
            config.task.ForEach(task =>
            {
                task.dataVal.ForEach(setting =>
                {
                    buffer.Add(setting);
                });
                demandtag = RandomChecker(buffer, Ex);
            });
            return demandtag;
        }
    }
}
