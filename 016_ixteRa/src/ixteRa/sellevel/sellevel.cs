/*
 * Reads and writes tags on a Yokogawa controller through HslCommunication's YokogawaLinkTcp
 * client, as a DXDriver subclass. StartTask connects one client per task and stores it, then
 * IOBuilder builds per-type batch plans on the task and hands Read and ProcessWrite to the base
 * class as polling and write callbacks. Each Read cycle first batch-reads bool and numeric tags as
 * merged word ranges, then reads the remaining tags one at a time, publishing every value through
 * SetTag. Whether a cycle produced any value drives a per-task circuit breaker that pauses polling
 * after repeated empty cycles. Writes divide by the tag scale before sending, and StopDevices
 * closes the stored connections.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;

using TORDEVAN;

using HslCommunication;
using HslCommunication.Core;
using HslCommunication.LogNet;
using HslCommunication.Profinet.Yokogawa;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using System.Text.RegularExpressions;


namespace sellevel
{
    /// <summary>
    /// Per-task state lives on each YLTConfigTask: batch lists, padded address arrays, read ranges
    /// and circuit-breaker fields. One driver instance can therefore serve several tasks, each with
    /// its own client in yokogawaLinkTcpList.
    /// </summary>
    public class YokogawaLT : DXDriver<YLTConfig, YLTConfigTask, YLTConfigJson, YLTConfigTaskJson>
    {
        /// <summary>
        /// Number of consecutive Read cycles without a single value after which
        /// UpdateCircuitBreaker opens the circuit. With 3, the third empty cycle in a row suspends
        /// polling.
        /// </summary>
        private const int CIRCUIT_BREAKER_THRESHOLD = 3;
        /// <summary>
        /// Wait before Read retries an open circuit; the warning text divides it by 1000, so it
        /// reports 30s.
        /// </summary>
        private const int CIRCUIT_BREAKER_RECOVERY_MS = 30000;

        protected override ModuleType DEFAULT_MODULETYPE => ModuleType.Slave; //Yokogawa LinkTcp

        protected override string DEFAULT_ADDINNAME => "Yokogwa LinkTcp";

        /// <summary>
        /// Connected clients keyed by task id. StartTask adds a client only after ConnectServer
        /// succeeds, and StopDevices walks the dictionary to close each one; entries are not
        /// removed on stop.
        /// </summary>
        private ConcurrentDictionary<string, YokogawaLinkTcp> yokogawaLinkTcpList = new();

        public YokogawaLT(CommandLineOption _cmdline, ILogger<YokogawaLT> _logger, IHostApplicationLifetime _appLifetime)
            : base(_cmdline, _logger, _appLifetime)
        { }

        /// <summary>
        /// A false return from SetAuthorizationCode only logs an error, and startup carries on
        /// regardless.
        /// </summary>
        protected override void InitializeLicense()
        {
            // 授权，OEM license
            if (!Authorization.SetAuthorizationCode("YOUR-HSL-AUTHORIZATION-CODE"))
            {
                status.LogError("Authorization failed! The current program only run for 8 hours every time it is started");
            }
        }

        /// <summary>
        /// Template with a header row and one sample enabled boolean tag at M100. The sample's
        /// values follow the header's column order, and its length is -1.
        /// </summary>
        protected override string CSV_DEFAULT_CONTENT => 
            "disable,name,description,address,type,length,default,scale\n" +
            "false,\"tag1\",\"\",\"M100\",\"boolean\",-1,true,\"\"";


        /// <summary>
        /// ProcessBatch must run before the first Read, because Read and ProcessBatchReads use the
        /// batch lists, padded addresses and ranges it stores on the task. Read is passed to
        /// TriggerTask as the polling callback. ProcessWrite is passed to WriteProcess, which
        /// supplies a tag-name-to-value dictionary.
        /// </summary>
        protected override void IOBuilder(object client, YLTConfigTask task, CancellationToken token)
        {
            // Precompute batch data once
            ProcessBatch(task);

            // The cast holds because StartTask passes the YokogawaLinkTcp it just connected.
            YokogawaLinkTcp yokogawanet = (YokogawaLinkTcp)client;

            // The same client and task objects are captured by both callbacks, so reads and writes
            // share one connection and one set of task fields.
            TriggerTask(task, token, () => Read(yokogawanet, task));
            WriteProcess(task, token, name2val =>
                ProcessWrite(yokogawanet, task, name2val, token));
        }

        /// <summary>
        /// Returns true only when the url yields a non-empty host, the port is at most 65535 and
        /// ConnectServer succeeds; only then is the client stored and IOBuilder started. Every
        /// other path logs and returns false.
        /// </summary>
        protected override bool StartTask(YLTConfigTask x, CancellationToken token)
        {
            // Start device client communication

            if (Common.ReadServerSetting(x.url, out string devip, out int devport, 851)
                && devip.Any() && devport <= 65535)
            {
                // Any exception from building, configuring or connecting the client is caught
                // below and logged, and the task is not started.
                try
                {
                    YokogawaLinkTcp yokogawanet = new YokogawaLinkTcp(devip, devport);

                    // optional
                    yokogawanet.CpuNumber = x.CpuNumber;
                    // Convert.ToInt32 throws if timeout cannot be converted, which sends control
                    // to the catch below.
                    yokogawanet.ConnectTimeOut = Convert.ToInt32(x.timeout);

                    OperateResult retstart = yokogawanet.ConnectServer();

                    if (retstart.IsSuccess)
                    {
                        // Only after a successful connect is the client stored by task id and
                        // polling started.
                        status.LogSuccess("Successfully loaded YokogawaLinkTcp IP at " + x.url + ".");

                        // save devices in list
                        yokogawaLinkTcpList.TryAdd(x.id, yokogawanet);

                        // start task
                        IOBuilder(yokogawanet, x, token);

                        return true;
                    }
                    else
                    {
                        // retstart.Message carries the library's reason for the failed connect;
                        // nothing is stored and the method falls through to return false.
                        status.LogWarning("Failed loading  YokogawaLinkTcp at " + x.url + "." + retstart.Message);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the try block is logged with this text, whichever step
                    // threw.
                    status.LogException(ex, "Please use a valid CpuNumber number.\nA valid CpuNumber number of " + x.id + " needs to be non-negative integer.");
                }
            }
            else
            {
                // Reached when the url does not parse, yields an empty host, or gives a port above
                // 65535.
                status.LogWarning("Failed to load YokogawaLinkTcp. Invalid address " + x.url + ".");
            }
            return false;
        }

        /// <summary>
        /// Closes each client that StartTask stored; the dictionary keeps its entries afterwards.
        /// </summary>
        protected override void StopDevices()
        {
            status.LogInformation("Stopping YokogawaLinkTcp...");
            if (yokogawaLinkTcpList.Any())
            {
                foreach (var dev in yokogawaLinkTcpList)
                {
                    dev.Value.ConnectClose();
                }
            }
        }

        /// <summary>
        /// Precompute batch data
        /// </summary>
        /// <param name="device"></param>
        private void ProcessBatch(YLTConfigTask device)
        {
            // Initialize lists
            device.boolBatch = new List<KeyValuePair<string, string>>();
            // Every list and set is recreated on each call, so calling ProcessBatch again rebuilds
            // the plan from dataVal instead of appending to an old one.
            device.doubleBatch = new List<KeyValuePair<string, string>>();
            device.floatBatch = new List<KeyValuePair<string, string>>();
            device.int16Batch = new List<KeyValuePair<string, string>>();
            device.int32Batch = new List<KeyValuePair<string, string>>();
            device.int64Batch = new List<KeyValuePair<string, string>>();
            device.uint16Batch = new List<KeyValuePair<string, string>>();
            device.uint32Batch = new List<KeyValuePair<string, string>>();
            device.uint64Batch = new List<KeyValuePair<string, string>>();
            // batchTagNames is the set Read checks to skip tags already served by
            // ProcessBatchReads.
            device.batchTagNames = new HashSet<string>();

            // Process data
            device.dataVal.ForEach(x =>
            {
                // Type matching is case-insensitive through ToLower. Each batch entry pairs the
                // tag name (Key) with its address (Value), in dataVal order.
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
                    // Types outside these cases, such as string, byte and int8, return before
                    // batchTagNames.Add, so Read handles them one tag at a time.
                    default:
                        return;
                }
                // Only tags matched above reach this line. A name listed twice is stored once in
                // the set, but each of its entries stays in its batch list.
                device.batchTagNames.Add(x.name);
            });

            (device.doublePaddedAddresses, device.doubleAddressIndex, device.doubleRanges) =
                PrecomputeNumericPlan(device.doubleBatch, 3);
            (device.floatPaddedAddresses, device.floatAddressIndex, device.floatRanges) =
                PrecomputeNumericPlan(device.floatBatch, 1);
            (device.int16Addresses, device.int16AddressIndex, device.int16Ranges) =
                PrecomputeNumericPlan(device.int16Batch, 0);
            (device.int32PaddedAddresses, device.int32AddressIndex, device.int32Ranges) =
                PrecomputeNumericPlan(device.int32Batch, 1);
            (device.int64PaddedAddresses, device.int64AddressIndex, device.int64Ranges) =
                PrecomputeNumericPlan(device.int64Batch, 3);
            (device.uint16Addresses, device.uint16AddressIndex, device.uint16Ranges) =
                PrecomputeNumericPlan(device.uint16Batch, 0);
            (device.uint32PaddedAddresses, device.uint32AddressIndex, device.uint32Ranges) =
                PrecomputeNumericPlan(device.uint32Batch, 1);
            (device.uint64PaddedAddresses, device.uint64AddressIndex, device.uint64Ranges) =
                PrecomputeNumericPlan(device.uint64Batch, 3);
        }

        /// <summary>
        /// Builds, for one numeric type, the word addresses to read, a lookup of those addresses
        /// and the read ranges. padCount is the number of extra words after each start address: 3
        /// for 64-bit types (4 words, 8 bytes), 1 for 32-bit types (2 words) and 0 for 16-bit
        /// types. The value of tag k therefore starts at position k*(padCount+1) of the address
        /// array.
        /// </summary>
        private (string[] Addresses,
                 Dictionary<string, int> AddressIndex,
                 List<(string Address, ushort Length)> Ranges)
            PrecomputeNumericPlan(List<KeyValuePair<string, string>> batch, int padCount)
        {
            // A null or empty batch yields empty results, and NumericBatchReader later skips that
            // type because its batch is empty.
            if (batch == null || !batch.Any())
                return (Array.Empty<string>(), new Dictionary<string, int>(),
                        new List<(string, ushort)>());

            var plainAddresses = batch.Select(kvp => kvp.Value).ToArray();
            // With padCount 0 the plain addresses are used unchanged; int16 and uint16 take this
            // path.
            var padded = padCount > 0 ? PadAddress(plainAddresses, padCount) : plainAddresses;
            var index = BuildAddressIndex(padded);
            // Ranges are grouped from the padded list, so the extra words of multi-word values
            // fall inside the ranges that are read.
            var ranges = GroupContiguousRanges(padded);
            return (padded, index, ranges);
        }

        /// <summary>
        /// Maps each address to its position, with the last position winning when an address
        /// repeats. ReadBatch uses the map only to test whether an address is wanted, and finds
        /// positions by scanning the array.
        /// </summary>
        private Dictionary<string, int> BuildAddressIndex(string[] addresses)
        {
            var addressToIndex = new Dictionary<string, int>();
            for (int i = 0; i < addresses.Length; i++)
            {
                addressToIndex[addresses[i]] = i;
            }
            return addressToIndex;
        }

        /// <summary>
        /// Group addresses into contiguous read ranges
        /// </summary>
        /// <param name="addresses"></param>
        /// <returns></returns>
        private List<(string Address, ushort Length)> GroupContiguousRanges(
        string[] addresses,
        int maxWordsPerGroup = 255,
        int gapTolerance = 255)
        {
            var groups = new List<(string Address, ushort Length)>();
            // Null or empty input gives an empty list, so ReadBatch reads nothing and returns an
            // empty buffer.
            if (addresses == null || addresses.Length == 0) return groups;

            // Only addresses made of letters followed by digits, like D100, can be merged.
            // Anything else, such as an address with a dot, is read alone as a one-word range.
            var pattern = new Regex(@"^([A-Za-z]+)(\d+)$");

            // 先处理非规范地址（直接单条读）
            var regular = new List<(string prefix, int index, string origin)>();
            foreach (var address in addresses)
            {
                var match = pattern.Match(address);
                if (match.Success)
                {
                    // The numeric part is parsed so that neighbouring addresses can be compared by
                    // index; origin keeps the text as given.
                    regular.Add((
                        match.Groups[1].Value,
                        int.Parse(match.Groups[2].Value),
                        address));
                }
                else
                {
                    // Length 1 here means a single word is read starting at this address.
                    groups.Add((address, 1));
                }
            }

            // 同 prefix 下按 index 排序后分组
            var sorted = regular
                .OrderBy(x => x.prefix)
                .ThenBy(x => x.index)
                .ToList();

            // Sorting by prefix and then index places each area's addresses next to each other, so
            // a run grows by looking only at the next entry. i also advances inside the while
            // loop, so each sorted entry lands in exactly one range.
            for (int i = 0; i < sorted.Count; i++)
            {
                var (prefix, currentIndex, _) = sorted[i];
                int runStart = currentIndex;
                int runEnd = currentIndex;

                // A run absorbs the next address while it has the same prefix, is no more than
                // gapTolerance words past runEnd+1, and stays under maxWordsPerGroup words from
                // runStart. With the defaults, D100, D101 and D105 merge into one range at D100 of
                // length 6. Words D102 to D104 are read too and then ignored by ReadBatch.
                while (i + 1 < sorted.Count)
                {
                    var next = sorted[i + 1];
                    if (next.prefix != prefix) break;
                    // A gap wider than gapTolerance starts a new range. With the default 255, D100
                    // and D400 stay separate because 400 is greater than 100+1+255.
                    if (next.index > runEnd + 1 + gapTolerance) break;
                    // The bool path passes maxWordsPerGroup 1. Its addresses are distinct, so
                    // every different next index breaks here and each bool word becomes its own
                    // one-word range.
                    if (next.index - runStart >= maxWordsPerGroup) break;

                    i++;
                    runEnd = next.index;
                }

                // The start address is rebuilt from the prefix and the parsed number, which is the
                // form ReadBatch rebuilds and looks up in addressIndex.
                string startAddress = $"{prefix}{runStart}";
                // Length counts every word from runStart to runEnd inclusive, gaps included.
                // Because maxWordsPerGroup caps the span, it is at most 255 with the default and
                // fits a ushort.
                ushort length = (ushort)(runEnd - runStart + 1);
                groups.Add((startAddress, length));
            }

            return groups;
        }

        /// <summary>
        /// Pad addresses for multi-byte values
        /// </summary>
        /// <param name="addresses"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        private string[] PadAddress(string[] addresses, int count)
        {
            // For each address whose digits parse, emits count+1 consecutive addresses with the
            // same prefix. D100 with count 3 gives D100, D101, D102 and D103, the four words of
            // one 64-bit value. Output keeps the input order, tag by tag.
            var paddedAddresses = new List<string>();
            // Split address into prefix and number
            var regex = new Regex(@"([^\d]*)(\d+)");
            foreach (var addr in addresses)
            {
                var match = regex.Match(addr);
                if (match.Success)
                {
                    string prefix = match.Groups[1].Value;
                    int currentAddress = int.Parse(match.Groups[2].Value);
                    // Generate padded addresses efficiently
                    for (int i = 0; i <= count; i++)
                    {
                        paddedAddresses.Add(prefix + (currentAddress + i).ToString());
                    }
                }
            }
            return paddedAddresses.ToArray();
        }

        /// <summary>
        /// Read batch data
        /// </summary>
        /// <param name="device"></param>
        /// <param name="addresses"></param>
        /// <param name="addressIndex"></param>
        /// <returns></returns>
        private OperateResult<byte[]> ReadBatch(
            dynamic device,
            string[] addresses,
            List<(string Address, ushort Length)> ranges,
            Dictionary<string, int> addressIndex)
        {
            // 输出缓冲区：每个地址占 2 字节
            byte[] combined = new byte[addresses.Length * 2];

            // This is the same pattern as in GroupContiguousRanges, so a range start matches here
            // exactly when it was built from a run of letter-digit addresses.
            var pattern = new Regex(@"^([A-Za-z]+)(\d+)$");

            // Reads each range with one device.Read call and scatters its words into combined.
            // combined has two bytes per entry of addresses, in the same order, so callers can
            // decode values by position. The first failed range aborts the batch and returns that
            // failure, and words already copied are discarded.
            foreach (var (startAddress, length) in ranges)
            {
                // device is dynamic, so Read is bound at run time; length is the word count
                // produced by GroupContiguousRanges.
                OperateResult<byte[]> result = device.Read(startAddress, length);
                if (!result.IsSuccess)
                {
                    return OperateResult.CreateFailedResult<byte[]>(result);
                }

                // 把读到的每一个 word 放回它在 combined 里的正确位置
                // 非规范地址（prefix 不是 M 模式）的 range 长度一定是 1，单独处理即可
                var match = pattern.Match(startAddress);
                if (match.Success)
                {
                    string prefix = match.Groups[1].Value;
                    int startIndex = int.Parse(match.Groups[2].Value);
                    // Word i of the result sits at bytes i*2 and i*2+1. Words for gap addresses
                    // that are not in addressIndex are skipped.
                    for (int i = 0; i < length; i++)
                    {
                        string fullAddr = $"{prefix}{startIndex + i}";
                        if (addressIndex.TryGetValue(fullAddr, out int idx))
                        {
                            // 每个 word 2 字节，按序放回去
                            for (int j = 0; j < addresses.Length; j++)
                            {
                                // The word is copied into every position holding this address.
                                // Overlapping padded addresses each receive it: doubles at D100
                                // and D102 both list D102 and D103.
                                if (addresses[j] != fullAddr) continue;
                                Array.Copy(
                                    result.Content,
                                    i * 2,
                                    combined,
                                    j * 2,
                                    2);
                            }
                        }
                    }
                }
                else
                {
                    // 非规范地址：直接按整个 range 放回它在 addressIndex 里的位置
                    if (addressIndex.TryGetValue(startAddress, out int idx))
                    {
                        // Unmatched addresses always come from one-word ranges, so at most two
                        // bytes are copied, or fewer if the device returned less.
                        for (int j = 0; j < addresses.Length; j++)
                        {
                            if (addresses[j] != startAddress) continue;
                            Array.Copy(
                                result.Content,
                                0,
                                combined,
                                j * 2,
                                Math.Min(result.Content.Length, 2));
                        }
                    }
                }
            }

            // Positions that no range wrote stay zero in combined.
            return OperateResult.CreateSuccessResult(combined);
        }

        /// <summary>
        /// Process batches for all data types using the device's Read method.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="task"></param>
        /// <returns></returns> 
        private bool ProcessBatchReads(dynamic device, YLTConfigTask task)
        {
            // hadSuccess becomes true if the bool batch or any numeric batch read succeeds;
            // NumericBatchReader sets it through the closure. Read passes the value on to
            // UpdateCircuitBreaker.
            bool hadSuccess = false;

            // Bool batch
            if (task.boolBatch != null && task.boolBatch.Any())
            {
                // Exceptions in the bool batch are logged and do not stop the numeric batches
                // below.
                try
                {
                    // Addresses like M100.3 are reduced to their word, M100. Distinct makes
                    // several bits of one word cost a single read.
                    string[] boolAddresses = task.boolBatch
                        .Select(kvp => kvp.Value.Split('.')[0]) // Remove bit part
                        .Distinct()
                        .ToArray();

                    var boolAddressIndex = BuildAddressIndex(boolAddresses);
                    // Bool words are planned here on every cycle rather than in ProcessBatch.
                    // maxWordsPerGroup 1 makes each word a separate read.
                    var boolRanges = GroupContiguousRanges(boolAddresses, 1);
                    OperateResult<byte[]> boolResult = ReadBatch(device, boolAddresses, boolRanges, boolAddressIndex);
                    if (boolResult.IsSuccess)
                    {
                        hadSuccess = true;
                        var boolValues = new Dictionary<string, bool[]>();
                        // combined holds the words in boolAddresses order, so walking both
                        // together in two-byte steps pairs each word with its address.
                        int byteOffset = 0;
                        foreach (var addr in boolAddresses)
                        {
                            // ReadBatch returns exactly two bytes per address, so this bound holds
                            // for every address in the loop.
                            if (byteOffset + 1 < boolResult.Content.Length)
                            {
                                // TransBool expands the two bytes into 16 flags; which flag counts
                                // as index 0 follows the client's ByteTransform.
                                bool[] val16 = device.ByteTransform.TransBool(
                                    new byte[] { boolResult.Content[byteOffset], boolResult.Content[byteOffset + 1] }, 0, 16);
                                boolValues[addr] = val16;
                                byteOffset += 2;
                            }
                        }

                        // Map to tags
                        foreach (var kvp in task.boolBatch)
                        {
                            string[] parts = kvp.Value.Split('.');
                            // A dotted address with a numeric bit index below 16 takes that flag:
                            // M100.3 gets flag 3 of word M100.
                            if (parts.Length == 2 && boolValues.ContainsKey(parts[0]) && int.TryParse(parts[1], out int bitIndex) && bitIndex < boolValues[parts[0]].Length)
                            {
                                SetTag(new TagData(kvp.Key, DateTime.Now, boolValues[parts[0]][bitIndex]), uniqueTaskId: task.uniqueTaskId);
                            }
                            else
                            {
                                // Otherwise a plain address such as M100 gets flag 0 of its word.
                                // Anything else, such as M100.x or M100.20, is published as false.
                                SetTag(new TagData(kvp.Key, DateTime.Now, parts.Length == 1 && boolValues.ContainsKey(parts[0]) && boolValues[parts[0]][0]), uniqueTaskId: task.uniqueTaskId);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged; no bool tags are published on this
                    // path this cycle.
                    status.LogError("Failed to read bool batch. " + ex.Message);
                }
            }

            // Double batch
            NumericBatchReader<double>(task.doubleBatch, task.doublePaddedAddresses,
                 task.doubleRanges, task.doubleAddressIndex,
                 (b, offset, count) => device.ByteTransform.TransDouble(b, offset, count),
                 scale: 1.0);

            // Each numeric type is read as its own batch, so a failure in one type is logged and
            // the other types still run.
            NumericBatchReader<float>(task.floatBatch, task.floatPaddedAddresses,
                 task.floatRanges, task.floatAddressIndex,
                 (b, o, c) => device.ByteTransform.TransSingle(b, o, c));

            // 16-bit types pass the unpadded address arrays because each value is a single word.
            NumericBatchReader<short>(task.int16Batch, task.int16Addresses,
                 task.int16Ranges, task.int16AddressIndex,
                 (b, o, c) => device.ByteTransform.TransInt16(b, o, c));

            NumericBatchReader<int>(task.int32Batch, task.int32PaddedAddresses,
                 task.int32Ranges, task.int32AddressIndex,
                 (b, o, c) => device.ByteTransform.TransInt32(b, o, c));

            NumericBatchReader<long>(task.int64Batch, task.int64PaddedAddresses,
                 task.int64Ranges, task.int64AddressIndex,
                 (b, o, c) => device.ByteTransform.TransInt64(b, o, c));

            NumericBatchReader<ushort>(task.uint16Batch, task.uint16Addresses,
                 task.uint16Ranges, task.uint16AddressIndex,
                 (b, o, c) => device.ByteTransform.TransUInt16(b, o, c));
            NumericBatchReader<uint>(task.uint32Batch, task.uint32PaddedAddresses,
                 task.uint32Ranges, task.uint32AddressIndex,
                 (b, o, c) => device.ByteTransform.TransUInt32(b, o, c));
            NumericBatchReader<ulong>(task.uint64Batch, task.uint64PaddedAddresses,
                 task.uint64Ranges, task.uint64AddressIndex,
                 (b, o, c) => device.ByteTransform.TransUInt64(b, o, c));

            // hadSuccess reports only the batch reads; Read can still set its own flag from the
            // single-tag reads.
            return hadSuccess;

            // Process numeric data reads like doubles, floats, int16, int32, int64, uint16, uint32, uint64.
            void NumericBatchReader<T>(
                List<KeyValuePair<string, string>> batch,
                string[] addresses,
                List<(string Address, ushort Length)> ranges,
                Dictionary<string, int> addrIndex,
                Func<byte[], int, int, T[]> transform,
                double scale = 1.0)
            {
                // An empty batch or null ranges skips the type without logging.
                if (batch == null || !batch.Any() || ranges == null) return;

                try
                {
                    OperateResult<byte[]> result = ReadBatch(device, addresses, ranges, addrIndex);
                    if (result.IsSuccess)
                    {
                        // Signal success for circuit breaker tracking
                        hadSuccess = true;

                        // Decodes batch.Count values from the start of the buffer. Each tag's
                        // padded words sit next to each other in tag order, so value i lines up
                        // with batch[i]; for floats, tag i occupies bytes i*4 to i*4+3.
                        T[] values = transform(result.Content, 0, batch.Count);

                        for (int i = 0; i < batch.Count; i++)
                        {
                            // Each raw value is multiplied by the scale of the first dataVal entry
                            // with this tag name. The product is computed with dynamic arithmetic
                            // and converted back to T before publishing.
                            SetTag(new TagData(batch[i].Key, DateTime.Now, (T)(dynamic)(task.dataVal.First(x => x.name == batch[i].Key).scale * (dynamic)values[i])), uniqueTaskId: task.uniqueTaskId);
                        }
                    }
                    else
                    {
                        // A failed read publishes nothing for this type this cycle and logs the
                        // client's message.
                        status.LogError("Failed to read batch. " + result.Message);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from decoding or scaling are logged here and end this type's
                    // processing for the cycle.
                    status.LogError("Failed to read batch. " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Update circuit breaker state based on cycle result.
        /// </summary>
        private void UpdateCircuitBreaker(YLTConfigTask device, bool hadSuccess)
        {
            // Any success closes an open circuit and resets the failure count. Trace: failures 1
            // and 2 only count; the third opens the circuit and stamps circuitOpenedAt, and Read
            // then skips cycles for 30 s. If the retry after that also fails, the else-if branch
            // restamps the time, so the next retry waits another 30 s.
            if (hadSuccess)
            {
                if (device.circuitOpen)
                {
                    device.circuitOpen = false;
                    status.LogSuccess($"Target {device.url} recovered, resuming normal polling.");
                }
                device.consecutiveFailures = 0;
            }
            else
            {
                device.consecutiveFailures++;
                // The !device.circuitOpen check limits the warning to one log per outage.
                if (device.consecutiveFailures >= CIRCUIT_BREAKER_THRESHOLD && !device.circuitOpen)
                {
                    device.circuitOpen = true;
                    device.circuitOpenedAt = DateTime.Now;
                    status.LogWarning($"Target {device.url} unreachable after {CIRCUIT_BREAKER_THRESHOLD} cycles. Polling suspended for {CIRCUIT_BREAKER_RECOVERY_MS / 1000}s.");
                }
                else if (device.circuitOpen)
                {
                    device.circuitOpenedAt = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// One polling cycle for a task: batch-read the typed tags, read the rest one at a time,
        /// then report the cycle's outcome to the circuit breaker.
        /// </summary>
        private void Read(YokogawaLinkTcp yokogawaLinkTcp, YLTConfigTask device)
        {
            // Circuit breaker check
            if (device.circuitOpen)
            {
                // While the circuit is open and under 30 s have passed, the whole cycle returns
                // here, with no reads, no SetTag calls and no change to the failure count.
                if ((DateTime.Now - device.circuitOpenedAt).TotalMilliseconds < CIRCUIT_BREAKER_RECOVERY_MS)
                    return;
                status.LogInformation("Circuit breaker recovery attempt for " + device.url + "...");
            }

            bool hadSuccess = false;

            // Batch processing for various data types
            if (device.batchTagNames != null && device.batchTagNames.Any())
            {
                // hadSuccess starts from the batch result; any single-tag read below that produces
                // a value also sets it.
                hadSuccess = ProcessBatchReads(yokogawaLinkTcp, device);
            }

            device.dataVal.ForEach(x =>
            {
                // Skip tags handled by batch reads
                if (device.batchTagNames != null && device.batchTagNames.Contains(x.name))
                    return;

                TagData value = null;
                string tag = x.name;
                object val = null;

                try
                {
                    // type is compared case-insensitively. A type matching no branch logs an error
                    // and is still published, with a null value.
                    if (string.Compare(x.type.ToLower(), "bool", true) == 0 || string.Compare(x.type.ToLower(), "boolean", true) == 0)
                    {
                        var ipReadResult = yokogawaLinkTcp.ReadBool(x.address);
                        if (ipReadResult.IsSuccess)
                        {
                            val = ipReadResult.Content;
                        }
                        else
                        {
                            // ErrorCode 10000 from the client is logged as an address format
                            // message; other failures log the client's own message.
                            if (ipReadResult.ErrorCode == 10000)
                            {
                                status.LogError($"Please enter the correct format of address ({x.address}).");
                            }
                            else
                            {
                                status.LogError($"Failed to read from address {x.address}. {ipReadResult.Message}");
                            }
                        }
                    }
                    else if (string.Compare(x.type.ToLower(), "byte", true) == 0 || string.Compare(x.type.ToLower(), "int8", true) == 0)
                    {
                        // Byte and int8 tags publish the raw bytes read for x.length, without
                        // scaling. Convert.ToUInt16 throws OverflowException for a negative
                        // length, which the outer catch logs.
                        var ipReadResult = yokogawaLinkTcp.Read(x.address, Convert.ToUInt16(x.length));
                        if (ipReadResult.IsSuccess)
                        {
                            val = ipReadResult.Content;
                        }
                        else
                        {
                            if (ipReadResult.ErrorCode == 10000)
                            {
                                status.LogError($"Please enter the correct format of address ({x.address}).");
                            }
                            else
                            {
                                status.LogError($"Failed to read from address {x.address}. {ipReadResult.Message}");
                            }
                        }
                    }
                    else if (string.Compare(x.type.ToLower(), "double", true) == 0 || string.Compare(x.type.ToLower(), "real64", true) == 0)
                    {
                        var ipReadResult = yokogawaLinkTcp.ReadDouble(x.address);
                        if (ipReadResult.IsSuccess)
                        {
                            // Numeric single reads multiply the value by the tag's scale and cast
                            // the result back to the tag's type.
                            val = (double)(x.scale * (double)ipReadResult.Content);
                        }
                        else
                        {
                            if (ipReadResult.ErrorCode == 10000)
                            {
                                status.LogError($"Please enter the correct format of address ({x.address}).");
                            }
                            else
                            {
                                status.LogError($"Failed to read from address {x.address}. {ipReadResult.Message}");
                            }
                        }
                    }
                    else if (string.Compare(x.type.ToLower(), "float", true) == 0 || string.Compare(x.type.ToLower(), "real32", true) == 0)
                    {
                        var ipReadResult = yokogawaLinkTcp.ReadFloat(x.address);
                        if (ipReadResult.IsSuccess)
                        {
                            val = (float)(x.scale * (float)ipReadResult.Content);
                        }
                        else
                        {
                            if (ipReadResult.ErrorCode == 10000)
                            {
                                status.LogError($"Please enter the correct format of address ({x.address}).");
                            }
                            else
                            {
                                status.LogError($"Failed to read from address {x.address}. {ipReadResult.Message}");
                            }
                        }
                    }
                    else if (string.Compare(x.type.ToLower(), "int16", true) == 0 || string.Compare(x.type.ToLower(), "short", true) == 0)
                    {
                        var ipReadResult = yokogawaLinkTcp.ReadInt16(x.address);
                        if (ipReadResult.IsSuccess)
                        {
                            val = (short)(x.scale * (short)ipReadResult.Content);
                        }
                        else
                        {
                            if (ipReadResult.ErrorCode == 10000)
                            {
                                status.LogError($"Please enter the correct format of address ({x.address}).");
                            }
                            else
                            {
                                status.LogError($"Failed to read from address {x.address}. {ipReadResult.Message}");
                            }
                        }
                    }
                    else if (string.Compare(x.type.ToLower(), "int32", true) == 0 || string.Compare(x.type.ToLower(), "int", true) == 0)
                    {
                        var ipReadResult = yokogawaLinkTcp.ReadInt32(x.address);
                        if (ipReadResult.IsSuccess)
                        {
                            val = (int)(x.scale * (int)ipReadResult.Content);
                        }
                        else
                        {
                            if (ipReadResult.ErrorCode == 10000)
                            {
                                status.LogError($"Please enter the correct format of address ({x.address}).");
                            }
                            else
                            {
                                status.LogError($"Failed to read from address {x.address}. {ipReadResult.Message}");
                            }
                        }
                    }
                    else if (string.Compare(x.type.ToLower(), "int64", true) == 0 || string.Compare(x.type.ToLower(), "long", true) == 0)
                    {
                        var ipReadResult = yokogawaLinkTcp.ReadInt64(x.address);
                        if (ipReadResult.IsSuccess)
                        {
                            val = (long)(x.scale * (long)ipReadResult.Content);
                        }
                        else
                        {
                            if (ipReadResult.ErrorCode == 10000)
                            {
                                status.LogError($"Please enter the correct format of address ({x.address}).");
                            }
                            else
                            {
                                status.LogError($"Failed to read from address {x.address}. {ipReadResult.Message}");
                            }
                        }
                    }
                    else if (string.Compare(x.type.ToLower(), "uint16", true) == 0 || string.Compare(x.type.ToLower(), "ushort", true) == 0)
                    {
                        var ipReadResult = yokogawaLinkTcp.ReadUInt16(x.address);
                        if (ipReadResult.IsSuccess)
                        {
                            val = (ushort)(x.scale * (ushort)ipReadResult.Content);
                        }
                        else
                        {
                            if (ipReadResult.ErrorCode == 10000)
                            {
                                status.LogError($"Please enter the correct format of address ({x.address}).");
                            }
                            else
                            {
                                status.LogError($"Failed to read from address {x.address}. {ipReadResult.Message}");
                            }
                        }
                    }
                    else if (string.Compare(x.type.ToLower(), "uint32", true) == 0 || string.Compare(x.type.ToLower(), "uint", true) == 0)
                    {
                        var ipReadResult = yokogawaLinkTcp.ReadUInt32(x.address);
                        if (ipReadResult.IsSuccess)
                        {
                            val = (uint)(x.scale * (uint)ipReadResult.Content);
                        }
                        else
                        {
                            if (ipReadResult.ErrorCode == 10000)
                            {
                                status.LogError($"Please enter the correct format of address ({x.address}).");
                            }
                            else
                            {
                                status.LogError($"Failed to read from address {x.address}. {ipReadResult.Message}");
                            }
                        }
                    }
                    else if (string.Compare(x.type.ToLower(), "uint64", true) == 0 || string.Compare(x.type.ToLower(), "ulong", true) == 0)
                    {
                        var ipReadResult = yokogawaLinkTcp.ReadUInt64(x.address);
                        if (ipReadResult.IsSuccess)
                        {
                            val = (ulong)(x.scale * (ulong)ipReadResult.Content);
                        }
                        else
                        {
                            if (ipReadResult.ErrorCode == 10000)
                            {
                                status.LogError($"Please enter the correct format of address ({x.address}).");
                            }
                            else
                            {
                                status.LogError($"Failed to read from address {x.address}. {ipReadResult.Message}");
                            }
                        }
                    }
                    else if (string.Compare(x.type.ToLower(), "string", true) == 0 || string.Compare(x.type.ToLower(), "str", true) == 0)
                    {

                        try
                        {
                            // Reads x.length with UTF-8 decoding. NUL characters are then removed,
                            // so an area padded with zeros yields only the text.
                            var ipReadResult = yokogawaLinkTcp.ReadString(x.address, Convert.ToUInt16(x.length), Encoding.UTF8);
                            if (ipReadResult.IsSuccess)
                            {
                                val = new Object();
                                if (ipReadResult.Content.ToString().Contains("\0"))
                                {
                                    val = ipReadResult.Content.ToString().Replace("\0", "");
                                }
                                else
                                {
                                    val = ipReadResult.Content;
                                }

                                // This TagData is replaced after the try by the one built below,
                                // which carries the same val.
                                value = new(tag, DateTime.Now, val);
                            }
                            else
                            {
                                if (ipReadResult.ErrorCode == 10000)
                                {
                                    status.LogError($"Please enter the correct format of address ({x.address}).");
                                }
                                else
                                {
                                    status.LogError($"Failed to read from address {x.address}. {ipReadResult.Message}");
                                }
                            }
                        }
                        catch (OverflowException ex) when (x.length < 0)
                        {

                            // The filter catches the overflow from Convert.ToUInt16 only when
                            // length is negative, such as -1, to log a length hint. Other
                            // exceptions go to the outer catch.
                            status.LogException(ex, "Please use a valid data length.\nA valid data length of (" + x.name + ") needs to be non-negative integer.");

                        }

                    }
                    else
                    {
                        status.LogError($"Failed to read from the tag name({x.name}) of {x.address} with the type of ({x.type}).");
                    }
                }
                catch (Exception ex)
                {
                    // An exception leaves val null, so the tag is still published below, with no
                    // value.
                    status.LogException(ex, "Failed to read from address " + x.address);
                }

                // Convert data with timestamp
                value = new(tag, DateTime.Now, val);
                // Every tag not covered by a batch is published each cycle, with a null value when
                // the read failed, threw or had an unknown type. Only a non-null value counts as
                // success for the circuit breaker.
                if (val != null)
                {
                    hadSuccess = true;
                }
                SetTag(value, uniqueTaskId: device.uniqueTaskId);

            });

            // This runs even when every tag failed, which is how consecutive empty cycles are
            // counted.
            UpdateCircuitBreaker(device, hadSuccess);
        }



        /// <summary>
        /// Writes each tag whose name is a key in name2value, in dataVal order. Engineering values
        /// are divided by the tag scale before sending, so with scale 0.1 a request of 25 on an
        /// int16 tag writes 250, and scale 0 writes 0.
        /// </summary>
        private void ProcessWrite(YokogawaLinkTcp yokogawaLinkTcp, YLTConfigTask device, Dictionary<string, object> name2value, CancellationToken token)
        {
            // ToList takes a snapshot of the matching tags before any write starts.
            foreach (var o in device.dataVal.Where(x => name2value.ContainsKey(x.name)).ToList())
            {
                // Cancellation is checked before each tag, so a cancel stops the remaining writes
                // but not one already sent.
                if (token.IsCancellationRequested)
                {
                    return;
                }


                if (name2value.TryGetValue(o.name, out var val))
                {
                    // Failures, including conversion exceptions, are logged per tag, and the loop
                    // goes on with the next tag.
                    try
                    {
                        // These are separate ifs, but a type string matches at most one of them.
                        // An unknown type writes nothing and logs nothing.
                        if (string.Compare(o.type.ToLower(), "bool", true) == 0 || string.Compare(o.type.ToLower(), "boolean", true) == 0)
                        {
                            // Convert.ToBoolean accepts booleans, numbers (non-zero is true) and
                            // the strings True and False.
                            OperateResult ipWriteResult = yokogawaLinkTcp.Write(o.address, Convert.ToBoolean(val));
                            if (!ipWriteResult.IsSuccess)
                            {
                                status.LogError("Failed to write address " + o.address + "." + ipWriteResult.Message);
                            }
                        }
                        if (string.Compare(o.type.ToLower(), "byte", true) == 0 || string.Compare(o.type.ToLower(), "int8", true) == 0)
                        {
                            var realValue = Convert.ToDouble(val);
                            // The scaled value must fit in a byte or Convert.ToByte throws
                            // OverflowException; the byte is then sent as a 16-bit word.
                            byte newValue = Convert.ToByte((o.scale) != 0 ? realValue / o.scale : 0);
                            OperateResult ipWriteResult = yokogawaLinkTcp.Write(o.address, (short)newValue);

                            if (!ipWriteResult.IsSuccess)
                            {
                                status.LogError("Failed to write address " + o.address + "." + ipWriteResult.Message);
                            }
                        }
                        if (string.Compare(o.type.ToLower(), "double", true) == 0 || string.Compare(o.type.ToLower(), "real64", true) == 0)
                        {
                            double value = (double)Convert.ToDouble(val);
                            double newValue = (double)((o.scale) != 0 ? value / o.scale : 0);
                            OperateResult ipWriteResult = yokogawaLinkTcp.Write(o.address, newValue);

                            if (!ipWriteResult.IsSuccess)
                            {
                                status.LogError("Failed to write address " + o.address + "." + ipWriteResult.Message);
                            }
                        }
                        if (string.Compare(o.type.ToLower(), "float", true) == 0 || string.Compare(o.type.ToLower(), "real32", true) == 0)
                        {
                            float value = (float)Convert.ToSingle(val);
                            float newValue = (float)((o.scale) != 0 ? value / o.scale : 0);
                            OperateResult ipWriteResult = yokogawaLinkTcp.Write(o.address, newValue);

                            if (!ipWriteResult.IsSuccess)
                            {
                                status.LogError("Failed to write address " + o.address + "." + ipWriteResult.Message);
                            }
                        }
                        if (string.Compare(o.type.ToLower(), "int16", true) == 0 || string.Compare(o.type.ToLower(), "short", true) == 0)
                        {
                            double value = Convert.ToDouble(val);
                            // Convert.ToInt16 rounds to the nearest integer with ties to even, so
                            // 12.5 writes 12. A result out of range throws OverflowException,
                            // which the catch logs.
                            short newValue = Convert.ToInt16((o.scale) != 0 ? value / o.scale : 0);
                            OperateResult ipWriteResult = yokogawaLinkTcp.Write(o.address, newValue);

                            if (!ipWriteResult.IsSuccess)
                            {
                                status.LogError("Failed to write address " + o.address + "." + ipWriteResult.Message);
                            }
                        }
                        if (string.Compare(o.type.ToLower(), "int32", true) == 0 || string.Compare(o.type.ToLower(), "int", true) == 0)
                        {
                            double value = Convert.ToDouble(val);
                            int newValue = Convert.ToInt32((o.scale) != 0 ? value / o.scale : 0);
                            OperateResult ipWriteResult = yokogawaLinkTcp.Write(o.address, newValue);

                            if (!ipWriteResult.IsSuccess)
                            {
                                status.LogError("Failed to write address " + o.address + "." + ipWriteResult.Message);
                            }
                        }
                        if (string.Compare(o.type.ToLower(), "int64", true) == 0 || string.Compare(o.type.ToLower(), "long", true) == 0)
                        {
                            double value = Convert.ToDouble(val);
                            long newValue = Convert.ToInt64((o.scale) != 0 ? value / o.scale : 0);
                            OperateResult ipWriteResult = yokogawaLinkTcp.Write(o.address, newValue);

                            if (!ipWriteResult.IsSuccess)
                            {
                                status.LogError("Failed to write address " + o.address + "." + ipWriteResult.Message);
                            }
                        }
                        if (string.Compare(o.type.ToLower(), "uint16", true) == 0 || string.Compare(o.type.ToLower(), "ushort", true) == 0)
                        {
                            double value = Convert.ToDouble(val);
                            ushort newValue = Convert.ToUInt16((o.scale) != 0 ? value / o.scale : 0);
                            OperateResult ipWriteResult = yokogawaLinkTcp.Write(o.address, newValue);

                            if (!ipWriteResult.IsSuccess)
                            {
                                status.LogError("Failed to write address " + o.address + "." + ipWriteResult.Message);
                            }
                        }
                        if (string.Compare(o.type.ToLower(), "uint32", true) == 0 || string.Compare(o.type.ToLower(), "uint", true) == 0)
                        {
                            double value = Convert.ToDouble(val);
                            uint newValue = Convert.ToUInt32((o.scale) != 0 ? value / o.scale : 0);
                            OperateResult ipWriteResult = yokogawaLinkTcp.Write(o.address, newValue);

                            if (!ipWriteResult.IsSuccess)
                            {
                                status.LogError("Failed to write address " + o.address + "." + ipWriteResult.Message);
                            }
                        }
                        if (string.Compare(o.type.ToLower(), "uint64", true) == 0 || string.Compare(o.type.ToLower(), "ulong", true) == 0)
                        {
                            double value = Convert.ToDouble(val);
                            ulong newValue = Convert.ToUInt64((o.scale) != 0 ? value / o.scale : 0);
                            OperateResult ipWriteResult = yokogawaLinkTcp.Write(o.address, newValue);

                            if (!ipWriteResult.IsSuccess)
                            {
                                status.LogError("Failed to write address " + o.address + "." + ipWriteResult.Message);
                            }
                        }
                        if (string.Compare(o.type.ToLower(), "string", true) == 0 || string.Compare(o.type.ToLower(), "str", true) == 0)
                        {

                            // The text is written with UTF-8 using the tag's length; no scale
                            // applies to strings.
                            OperateResult ipWriteResult = yokogawaLinkTcp.Write(o.address, Convert.ToString(val), o.length, Encoding.UTF8);

                            if (!ipWriteResult.IsSuccess)
                            {
                                status.LogError("Failed to write address " + o.address + "." + ipWriteResult.Message);
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, "Failed to write address " + o.address);
                    }
                }
            }
        }
    }
}
