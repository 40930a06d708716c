/*
 * Polls tag values from FINS devices over TCP (OmronFinsNet) or UDP (OmronFinsUdp) and writes
 * values back, keeping one library client per url and data format that every task with that pair
 * shares. StartTask checks the address and creates or reuses the client, with TCP retrying the
 * connection once a second. IOBuilder then sorts the task's tags with ProcessBatch and hands read
 * and write callbacks to the base driver. Each read cycle reads tags with a non-negative batch one
 * by one, then reads the rest per type through precomputed plans that merge nearby word addresses
 * into reads of at most 255 words, with booleans split into timer flags, word bits and direct
 * addresses. A per-task circuit breaker suspends polling for 30 seconds after three cycles with no
 * success, then reconnects or rebuilds the client before resuming.
 */
using TORDEVAN;
using HslCommunication;
using HslCommunication.Core.Net;
using HslCommunication.LogNet;
using HslCommunication.Profinet.Omron;
using HslCommunication.Profinet.Omron.Helper;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace evnoto;
public class FinsMaster : DXDriver<FinsConfig, FinsConfigTask, FinsConfigJson, FinsConfigTaskJson>
{
    /// <summary>
    /// Number of consecutive read cycles with nothing read successfully before UpdateCircuitBreaker
    /// opens the breaker; with 3, the third empty cycle in a row suspends polling.
    /// </summary>
    private const int CIRCUIT_BREAKER_THRESHOLD = 3;
    /// <summary>
    /// Cooldown in milliseconds during which an open breaker skips whole cycles; the warning
    /// divides it by 1000 and so reports 30s.
    /// </summary>
    private const int CIRCUIT_BREAKER_RECOVERY_MS = 30000;
    protected override ModuleType DEFAULT_MODULETYPE => ModuleType.ClientMaster;
    protected override string DEFAULT_ADDINNAME => "Fins Master";
    /// <summary>
    /// Header row for a new tag CSV; of these columns the code in this class reads name, address,
    /// batch, type and scale of each tag, and a negative batch moves a tag into the grouped batch
    /// reads.
    /// </summary>
    protected override string CSV_DEFAULT_CONTENT => "disable,name,description,address,batch,type,length,scale\n";
    /// <summary>
    /// TCP clients keyed "url/dataFormat", so tasks pointing at the same device with the same data
    /// format share one client and one connection; StartTask fills it, IOBuilder's callbacks look
    /// entries up on each call, and StopDevices closes and clears them.
    /// </summary>
    private ConcurrentDictionary<string, OmronFinsNet> omronFinsNet_list = new();
    /// <summary>
    /// UDP clients under the same key format; TryReconnectUdp overwrites an entry with a freshly
    /// built client during breaker recovery.
    /// </summary>
    private ConcurrentDictionary<string, OmronFinsUdp> omronFinsUdp_list = new();
    /// <summary>
    /// One SemaphoreSlim per connection key, created on the first recovery attempt, so that only
    /// one task at a time tries to reconnect or rebuild a shared client.
    /// </summary>
    private ConcurrentDictionary<string, SemaphoreSlim> _reconnectLocks = new();

    public FinsMaster(CommandLineOption _cmdline, ILogger<FinsMaster> _logger, IHostApplicationLifetime _appLifetime)
        : base(_cmdline, _logger, _appLifetime)
    {
    }

    /// <summary>
    /// Registers the HslCommunication authorization code; when SetAuthorizationCode returns false
    /// the failure is only logged and startup carries on.
    /// </summary>
    protected override void InitializeLicense()
    {
        if (!Authorization.SetAuthorizationCode("YOUR-HSL-AUTHORIZATION-CODE")) { status.LogError("Authorization failed! The current program only run for 8 hours every time it is started!"); }
    }

    protected override void InitializeStartingObject()
    {
        // Base initialization runs first; the three dictionaries are then replaced with empty ones
        // so a restarted driver does not reuse clients or locks from a previous run.
        base.InitializeStartingObject();
        omronFinsNet_list = new ConcurrentDictionary<string, OmronFinsNet>();
        omronFinsUdp_list = new ConcurrentDictionary<string, OmronFinsUdp>();
        _reconnectLocks = new ConcurrentDictionary<string, SemaphoreSlim>();
    }

    /// <summary>
    /// Wires one task to its shared client: sorts the tags into batch lists and read plans, then
    /// gives TriggerTaskAsync a read callback and WriteProcess a write callback, both of which look
    /// the client up by key.
    /// </summary>
    protected override void IOBuilder(object client, FinsConfigTask task, CancellationToken token)
    {
        // Must run before the first read, because both ProcessReadAsync overloads read the batch
        // lists and precomputed plans this call stores on the task.
        ProcessBatch(task);
        // Has to match the listKey StartTask stores the client under, otherwise the dictionary
        // indexer inside the callbacks throws KeyNotFoundException.
        string connectionKey = $"{task.url}/{task.dataFormat}";

        if (task.udp)
        {
            // The lambda indexes the dictionary at each call rather than capturing a client, so a
            // UDP client replaced by TryReconnectUdp is used from the next cycle on.
            TriggerTaskAsync(task, token, () => ProcessReadAsync(omronFinsUdp_list[connectionKey], task));
            WriteProcess(task, token, n2val => ProcessWrite(omronFinsUdp_list[connectionKey], task, n2val, token));
        }
        else
        {
            // Same wiring for TCP; here the entry is not replaced during recovery, because
            // TryReconnectTcp reconnects the existing client in place.
            TriggerTaskAsync(task, token, () => ProcessReadAsync(omronFinsNet_list[connectionKey], task));
            WriteProcess(task, token, n2val => ProcessWrite(omronFinsNet_list[connectionKey], task, n2val, token));
        }
    }

    /// <summary>
    /// Brings one task online and returns true once its client exists and IOBuilder has run;
    /// returns false on an invalid address, on an exception, or on cancellation while a TCP
    /// connection is still being retried.
    /// </summary>
    protected override bool StartTask(FinsConfigTask task, CancellationToken token)
    {
        // The url is parsed by Common.ReadServerSetting with 9600 passed along; the task is
        // rejected unless parsing succeeds and yields a non-empty ip and a port of at most 65535.
        if (Common.ReadServerSetting(task.url, out string? ip, out int port, 9600) && !string.IsNullOrEmpty(ip) && port <= 65535)
        {
            try
            {
                if (task.udp)
                {
                    OmronFinsUdp? omronFinsUdp = null;
                    string listKey = $"{task.url}/{task.dataFormat}";
                    // A later task with the same url and data format reuses the existing client
                    // without any connection step or success message.
                    if (omronFinsUdp_list.ContainsKey(listKey))
                    {
                        omronFinsUdp = omronFinsUdp_list[listKey];
                        IOBuilder(omronFinsUdp, task, token);
                        return true;
                    }
                    else
                    {
                        // Timeout and the FINS fields DA1, DA2, DNA, ICF, SA1, SA2, SNA and SID
                        // come straight from this task; a later task that reuses the client under
                        // the same key runs with these values, not its own.
                        omronFinsUdp = new OmronFinsUdp(ip, port)
                        {
                            ReceiveTimeOut = task.timeout,
                            DA1 = task.DA1,
                            DA2 = task.DA2,
                            DNA = task.DNA,
                            ICF = task.ICF,
                            SA1 = task.SA1,
                            SA2 = task.SA2,
                            SNA = task.SNA,
                            SID = task.SID,
                        };
                        // DataFormat and IsStringReverseByteWord shape how ByteTransform decodes
                        // the batched byte buffers in ProcessReadAsync, which is why the data
                        // format is part of the dictionary key.
                        omronFinsUdp.ByteTransform.DataFormat = task.dataFormat;
                        omronFinsUdp.ByteTransform.IsStringReverseByteWord = task.reverse;
                        // The client's log output is routed through BeforeSaveToFile into
                        // WriteLog, which derives request/response timing for this task and
                        // forwards messages to the debug log.
                        omronFinsUdp.LogNet = new LogNetSingle("")
                        { };
                        omronFinsUdp.LogNet.BeforeSaveToFile += new EventHandler<HslEventArgs>((o, e) => WriteLog(e, task));
                        // TryAdd leaves an existing entry in place; the callbacks IOBuilder
                        // creates use whatever entry the dictionary holds when they run.
                        omronFinsUdp_list.TryAdd(listKey, omronFinsUdp);
                        IOBuilder(omronFinsUdp, task, token);
                        // Success is reported without contacting the device, as the UDP path has
                        // no connect step here; an unreachable UDP target only shows up as failed
                        // reads and, after three cycles, the circuit breaker.
                        status.LogSuccess("Successfully loaded Fins UDP at " + task.url + ".");
                        return true;
                    }
                }
                else
                {
                    // Limits the error log and the false task status to the first failed attempt,
                    // so a device that stays down produces one error instead of one per second.
                    bool firstTry = true;
                    OmronFinsNet? omronFinsNet = null;
                    string listKey = $"{task.url}/{task.dataFormat}";
                    if (omronFinsNet_list.ContainsKey(listKey))
                    {
                        omronFinsNet = omronFinsNet_list[listKey];
                        IOBuilder(omronFinsNet, task, token);
                        return true;
                    }
                    else
                    {
                        omronFinsNet = new OmronFinsNet(ip, port)
                        {
                            ReceiveTimeOut = task.timeout,
                            DA1 = task.DA1,
                            DA2 = task.DA2,
                            DNA = task.DNA,
                            ICF = task.ICF,
                            SA1 = task.SA1,
                            SA2 = task.SA2,
                            SNA = task.SNA,
                            SID = task.SID,
                        };
                        omronFinsNet.ByteTransform.DataFormat = task.dataFormat;
                        omronFinsNet.ByteTransform.IsStringReverseByteWord = task.reverse;
                        // Added before the first connect, so a later StartTask for the same key
                        // finds and reuses this client even while this loop is still retrying.
                        omronFinsNet_list.TryAdd(listKey, omronFinsNet);
                        omronFinsNet.LogNet = new LogNetSingle("")
                        { };
                        omronFinsNet.LogNet.BeforeSaveToFile += new EventHandler<HslEventArgs>((o, e) => WriteLog(e, task));
                        // Retries until ConnectServer succeeds or the token is cancelled;
                        // StartTask does not return in between, so its caller is held until the
                        // device answers.
                        while (true)
                        {
                            OperateResult result = omronFinsNet.ConnectServer();
                            if (result.IsSuccess)
                            {
                                status.LogSuccess("Successfully loaded Fins TCP at " + task.url + ".");
                                // IOBuilder is only reached after a successful connect, so on this
                                // path polling does not start against an unconnected TCP client.
                                IOBuilder(omronFinsNet, task, token);
                                return true;
                            }
                            else
                            {
                                if (firstTry)
                                {
                                    status.LogError("Failed loading Fins at " + task.url + "." + result.Message);
                                    SetTaskStatus(task, false);
                                    firstTry = false;
                                }
                                // WaitOne returns true when the token is cancelled, ending the
                                // attempt with false; otherwise it pauses one second before the
                                // next try.
                                if (token.WaitHandle.WaitOne(1000))
                                    return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything thrown while creating, configuring or wiring the client, logs
                // it with the slot-number hint and falls through to return false.
                status.LogException(ex, "Please use a valid slot number.\nA valid slot number of " + task.id + " needs to be non-negative integer.");
            }
        }
        else
        {
            // Reached when ReadServerSetting fails or yields an empty ip or a port above 65535.
            status.LogWarning("Failed to load Fins. Invalid address " + task.url + ".");
        }
        return false;
    }


    /// <summary>
    /// Log hook for one task's client: at verbose level 2 it pairs each Send message with its Recv
    /// by a token taken from the message text, accumulates round-trip time per thread, updates the
    /// task's max and min over each group of task.batch responses, and forwards the message to the
    /// debug log.
    /// </summary>
    private void WriteLog(HslEventArgs e, FinsConfigTask task)
    {
        string GetSecondByteViaSplit(string hexString)
        {
            // Splits the trimmed text on colons and whitespace and returns the third token; a text
            // with fewer than three tokens makes the index throw.
            string[] parts = Regex.Split(hexString.Trim(), @"[:\s]+");
            return parts[2];
        }
        // At any other verbosity the hook does nothing, so no timing statistics are collected
        // either.
        if (cmdline.verbose == 2)
        {
            HslMessageItem hslMessage = e.HslMessage;
            if (hslMessage.Text.Contains("Send"))
            {
                // The send time is stored in microseconds; a repeated key overwrites the earlier
                // value, so only the latest request with that key is timed.
                string key = GetSecondByteViaSplit(hslMessage.Text);
                if (!task.sendTime.TryAdd(key, hslMessage.Time.ToEpochMicrosecond()))
                {
                    task.sendTime[key] = hslMessage.Time.ToEpochMicrosecond();
                }
            }
            else if (hslMessage.Text.Contains("Recv"))
            {
                string key = GetSecondByteViaSplit(hslMessage.Text);
                // A Recv with no recorded Send is dropped here, and this early return also skips
                // the debug log below.
                if (!task.sendTime.ContainsKey(key))
                {
                    return;
                }
                // Round trip in microseconds: a send stamped 1,000,000 and a receive stamped
                // 1,004,500 give 4500.
                long cycleTime = hslMessage.Time.ToEpochMicrosecond() - task.sendTime[key];
                // Totals and counts are kept per logging thread id, so requests handled on
                // different threads accumulate separately.
                if (!task.totalCycleTime.ContainsKey(hslMessage.ThreadId))
                {
                    task.totalCycleTime.TryAdd(hslMessage.ThreadId, cycleTime);
                    task.batchCount.TryAdd(hslMessage.ThreadId, 1);
                }
                else
                {
                    task.totalCycleTime[hslMessage.ThreadId] += cycleTime;
                    task.batchCount[hslMessage.ThreadId]++;
                }
                // After task.batch responses the accumulated total is compared with the stored max
                // and min and both accumulators start over; with batch 3 and round trips of 400,
                // 500 and 600 the value 1500 is checked. A batch of zero or below never matches
                // here, since the count starts at 1.
                if (task.batchCount[hslMessage.ThreadId] == task.batch)
                {
                    if (task.maxCycleTime < task.totalCycleTime[hslMessage.ThreadId])
                        task.maxCycleTime = task.totalCycleTime[hslMessage.ThreadId];
                    if (task.minCylcleTime > task.totalCycleTime[hslMessage.ThreadId])
                        task.minCylcleTime = task.totalCycleTime[hslMessage.ThreadId];
                    task.totalCycleTime[hslMessage.ThreadId] = 0;
                    task.batchCount[hslMessage.ThreadId] = 0;
                }
            }
            // The debug forward happens for Send, Recv and any other message text alike.
            if (status != null)
            {
                status.LogDebug(hslMessage.ToString());
            }
        }
    }

    /// <summary>
    /// One poll cycle for a TCP task: breaker check, individual reads for tags with batch &gt;= 0,
    /// grouped per-type reads for the rest, then UpdateCircuitBreaker with whether anything at all
    /// succeeded. Every read is awaited in turn, so a cycle lasts as long as all its reads
    /// together.
    /// </summary>
    private async Task ProcessReadAsync(OmronFinsNet omronFinsNet, FinsConfigTask device)
    {
        // Circuit breaker: skip polling if this target has too many consecutive failures
        if (device.circuitOpen)
        {
            // While the breaker is open and less than 30 s have passed since it was stamped, the
            // whole cycle is skipped without touching the device.
            if (DateTime.Now - device.circuitOpenedAt < TimeSpan.FromMilliseconds(CIRCUIT_BREAKER_RECOVERY_MS))
            {
                return; // Cooldown period, skip this cycle
            }
            // Cooldown elapsed — attempt reconnection before resuming
            if (!TryReconnectTcp(omronFinsNet, device))
            {
                // TryReconnectTcp also returns false when another task sharing this client holds
                // the reconnect lock, so that case restarts this task's cooldown as well.
                device.circuitOpenedAt = DateTime.Now;
                return; // Reconnection failed, stay open, will be retried after next cooldown
            }
            // Reconnection succeeded — fall through to normal processing (don't reset circuitOpen yet,
            // let UpdateCircuitBreaker handle that after a successful read)
        }

        // Set by any successful read in this cycle, including through the ReadTagAsync local
        // function below; it alone decides whether the breaker counts the cycle as a failure.
        bool hadSuccess = false;
        foreach (FinsConfigData n in device.dataVal)
        {
            // Type names are matched case-insensitively, and each type accepts two spellings, such
            // as "bool" or "boolean" and "int32" or "int".
            if (string.Compare(n.type.ToLower(), "bool", true) == 0 || string.Compare(n.type.ToLower(), "boolean", true) == 0)
            {
                try
                {
                    // Only tags with a non-negative batch are read here, with batch as the element
                    // count; tags with a negative batch were moved into the batch lists by
                    // ProcessBatch and do nothing in this loop.
                    if (n.batch >= 0)
                    {
                        // A failed result is logged inside ProcessReadResult without throwing, and
                        // exceptions from the library are caught per tag, so one bad tag does not
                        // stop the loop.
                        await ReadTagAsync(omronFinsNet.ReadBoolAsync(n.address, (ushort)n.batch), n.name, n.address, n.scale);
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Failed to read from address " + n.address + ".");
                }
            }
            else if (string.Compare(n.type.ToLower(), "double", true) == 0 || string.Compare(n.type.ToLower(), "real64", true) == 0)
            {
                try
                {
                    if (n.batch >= 0)
                    {
                        await ReadTagAsync(omronFinsNet.ReadDoubleAsync(n.address, (ushort)n.batch), n.name, n.address, n.scale);
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Failed to read from address " + n.address + ".");
                }
            }
            else if (string.Compare(n.type.ToLower(), "float", true) == 0 || string.Compare(n.type.ToLower(), "real32", true) == 0)
            {
                try
                {
                    if (n.batch >= 0)
                    {
                        await ReadTagAsync(omronFinsNet.ReadFloatAsync(n.address, (ushort)n.batch), n.name, n.address, n.scale);
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Failed to read from address " + n.address + ".");
                }
            }
            else if (string.Compare(n.type.ToLower(), "int16", true) == 0 || string.Compare(n.type.ToLower(), "short", true) == 0)
            {
                try
                {
                    if (n.batch >= 0)
                    {
                        await ReadTagAsync(omronFinsNet.ReadInt16Async(n.address, (ushort)n.batch), n.name, n.address, n.scale);
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Failed to read from address " + n.address);
                }
            }
            else if (string.Compare(n.type.ToLower(), "int32", true) == 0 || string.Compare(n.type.ToLower(), "int", true) == 0)
            {
                try
                {
                    if (n.batch >= 0)
                    {
                        await ReadTagAsync(omronFinsNet.ReadInt32Async(n.address, (ushort)n.batch), n.name, n.address, n.scale);
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Failed to read from address " + n.address);
                }
            }
            else if (string.Compare(n.type.ToLower(), "int64", true) == 0 || string.Compare(n.type.ToLower(), "long", true) == 0)
            {
                try
                {
                    if (n.batch >= 0)
                    {
                        await ReadTagAsync(omronFinsNet.ReadInt64Async(n.address, (ushort)n.batch), n.name, n.address, n.scale);
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Failed to read from address " + n.address);
                }
            }
            else if (string.Compare(n.type.ToLower(), "uint16", true) == 0 || string.Compare(n.type.ToLower(), "ushort", true) == 0)
            {
                try
                {
                    if (n.batch >= 0)
                    {
                        await ReadTagAsync(omronFinsNet.ReadUInt16Async(n.address, (ushort)n.batch), n.name, n.address, n.scale);
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Failed to read from address " + n.address);
                }
            }
            else if (string.Compare(n.type.ToLower(), "uint32", true) == 0 || string.Compare(n.type.ToLower(), "uint", true) == 0)
            {
                try
                {
                    if (n.batch >= 0)
                    {
                        await ReadTagAsync(omronFinsNet.ReadUInt32Async(n.address, (ushort)n.batch), n.name, n.address, n.scale);
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Failed to read form address " + n.address);
                }
            }
            else if (string.Compare(n.type.ToLower(), "uint64", true) == 0 || string.Compare(n.type.ToLower(), "ulong", true) == 0)
            {
                try
                {
                    if (n.batch >= 0)
                    {
                        await ReadTagAsync(omronFinsNet.ReadUInt64Async(n.address, (ushort)n.batch), n.name, n.address, n.scale);
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Failed to read from address " + n.address);
                }
            }
            else
            {
                // Unknown types are logged on every cycle, whatever their batch, and ProcessBatch
                // leaves them out of every batch list too.
                status.LogError($"Failed to read from the tag name({n.name}) of {n.address} with the type of ({n.type}).");
            }
        }
        // Boolean tags with a negative batch, read as timer, word-bit and direct groups; only tags
        // that were read appear in the returned dictionary.
        if (device.boolBatch.Any())
        {
            try
            {

                // One timestamp is shared by all boolean tags of the cycle, while the numeric
                // batches below stamp each tag separately.
                DateTime time = DateTime.Now;
                foreach (var kvp in await ReadBooleanTagsAsync(device.boolBatch, omronFinsNet, device.reverse, device))
                {
                    // Any single returned entry is enough to mark the cycle as successful.
                    hadSuccess = true;
                    TagData tagData = new(kvp.Key, time, kvp.Value);
                    SetTag(tagData, null, device.uniqueTaskId);
                }
            }
            catch (Exception ex)
            {
                status.LogError("Failed to read bool data in batch. " + ex.Message);
            }
        }
        if (device.doubleBatch.Any())
        {
            try
            {
                // Uses the plan stored by ProcessBatch when present; otherwise pads and groups the
                // addresses on the spot with ReadBatchAsync, which produces the same byte layout.
                var readResult = device.doubleRanges != null && device.doublePaddedAddresses != null
                    ? await ExecuteReadPlanAsync(omronFinsNet, device.doublePaddedAddresses, device.doubleRanges, device.doubleAddressIndex)
                    : await ReadBatchAsync(omronFinsNet, PadAddress(device.doubleBatch.Select(kvp => kvp.Value).ToArray(), 3));
                if (readResult.IsSuccess)
                {
                    hadSuccess = true;
                    // Each double tag owns four consecutive words because its address was padded
                    // by 3. Tags at D100 and D200 give D100..D103 and D200..D203, 16 bytes, so
                    // result[0] comes from bytes 0–7 and result[1] from bytes 8–15.
                    double[] result = omronFinsNet.ByteTransform.TransDouble(readResult.Content, 0, device.doubleBatch.Count);
                    for (int i = 0; i < device.doubleBatch.Count; i++)
                    {
                        // Index i lines up with doubleBatch order because the padded address list,
                        // and so the byte buffer, follow that order.
                        TagData tagData = new(device.doubleBatch[i].Key, DateTime.Now, result[i]);
                        SetTag(tagData, null, device.uniqueTaskId);
                    }
                }
                else if (readResult.ErrorCode == 10000)
                    status.LogError("Please enter the correct format of address.");
                else
                    status.LogError("Failed to read from address. " + readResult.Message);
            }
            catch (Exception ex)
            {
                status.LogError("Failed to read double data in batch. " + ex.Message);
            }
        }
        // Float tags were padded by 1, so each owns two words and tag i decodes from bytes 4i to
        // 4i+3.
        if (device.floatBatch.Any())
        {
            try
            {
                var readResult = device.floatRanges != null && device.floatPaddedAddresses != null
                    ? await ExecuteReadPlanAsync(omronFinsNet, device.floatPaddedAddresses, device.floatRanges, device.floatAddressIndex)
                    : await ReadBatchAsync(omronFinsNet, PadAddress(device.floatBatch.Select(kvp => kvp.Value).ToArray(), 1));
                if (readResult.IsSuccess)
                {
                    hadSuccess = true;
                    float[] result = omronFinsNet.ByteTransform.TransSingle(readResult.Content, 0, device.floatBatch.Count);
                    for (int i = 0; i < device.floatBatch.Count; i++)
                    {
                        TagData tagData = new(device.floatBatch[i].Key, DateTime.Now, result[i]);
                        SetTag(tagData, null, device.uniqueTaskId);
                    }
                }
                else if (readResult.ErrorCode == 10000)
                    status.LogError("Please enter the correct format of address.");
                else
                    status.LogError("Failed to read from address. " + readResult.Message);
            }
            catch (Exception ex)
            {
                status.LogError("Failed to read float data in batch. " + ex.Message);
            }
        }
        // 16-bit tags are not padded: one word per tag, so tag i is bytes 2i and 2i+1 of the
        // buffer.
        if (device.int16Batch.Any())
        {
            try
            {
                var readResult = device.int16Ranges != null && device.int16Addresses != null
                    ? await ExecuteReadPlanAsync(omronFinsNet, device.int16Addresses, device.int16Ranges, device.int16AddressIndex)
                    : await ReadBatchAsync(omronFinsNet, device.int16Batch.Select(kvp => kvp.Value).ToArray());
                if (readResult.IsSuccess)
                {
                    hadSuccess = true;
                    short[] result = omronFinsNet.ByteTransform.TransInt16(readResult.Content, 0, device.int16Batch.Count);
                    for (int i = 0; i < device.int16Batch.Count; i++)
                    {
                        TagData tagData = new(device.int16Batch[i].Key, DateTime.Now, result[i]);
                        SetTag(tagData, null, device.uniqueTaskId);
                    }
                }
                else if (readResult.ErrorCode == 10000)
                    status.LogError("Please enter the correct format of address.");
                else
                    status.LogError("Failed to read from address. " + readResult.Message);
            }
            catch (Exception ex)
            {
                status.LogError("Failed to read int16 data in batch. " + ex.Message);
            }
        }
        // int32 tags take two words each, padded by 1 like floats.
        if (device.int32Batch.Any())
        {
            try
            {
                var readResult = device.int32Ranges != null && device.int32PaddedAddresses != null
                    ? await ExecuteReadPlanAsync(omronFinsNet, device.int32PaddedAddresses, device.int32Ranges, device.int32AddressIndex)
                    : await ReadBatchAsync(omronFinsNet, PadAddress(device.int32Batch.Select(kvp => kvp.Value).ToArray(), 1));
                if (readResult.IsSuccess)
                {
                    hadSuccess = true;
                    int[] result = omronFinsNet.ByteTransform.TransInt32(readResult.Content, 0, device.int32Batch.Count);
                    for (int i = 0; i < device.int32Batch.Count; i++)
                    {
                        TagData tagData = new(device.int32Batch[i].Key, DateTime.Now, result[i]);
                        SetTag(tagData, null, device.uniqueTaskId);
                    }
                }
                else if (readResult.ErrorCode == 10000)
                    status.LogError("Please enter the correct format of address.");
                else
                    status.LogError("Failed to read from address. " + readResult.Message);
            }
            catch (Exception ex)
            {
                status.LogError("Failed to read int32 data in batch. " + ex.Message);
            }
        }
        // int64 tags take four words each, padded by 3 like doubles.
        if (device.int64Batch.Any())
        {
            try
            {
                var readResult = device.int64Ranges != null && device.int64PaddedAddresses != null
                    ? await ExecuteReadPlanAsync(omronFinsNet, device.int64PaddedAddresses, device.int64Ranges, device.int64AddressIndex)
                    : await ReadBatchAsync(omronFinsNet, PadAddress(device.int64Batch.Select(kvp => kvp.Value).ToArray(), 3));
                if (readResult.IsSuccess)
                {
                    hadSuccess = true;
                    long[] result = omronFinsNet.ByteTransform.TransInt64(readResult.Content, 0, device.int64Batch.Count);
                    for (int i = 0; i < device.int64Batch.Count; i++)
                    {
                        TagData tagData = new(device.int64Batch[i].Key, DateTime.Now, result[i]);
                        SetTag(tagData, null, device.uniqueTaskId);
                    }
                }
                else if (readResult.ErrorCode == 10000)
                    status.LogError("Please enter the correct format of address.");
                else
                    status.LogError("Failed to read from address. " + readResult.Message);
            }
            catch (Exception ex)
            {
                status.LogError("Failed to read int64 data in batch. " + ex.Message);
            }
        }
        // uint16 tags are unpadded, one word per tag.
        if (device.uint16Batch.Any())
        {
            try
            {
                var readResult = device.uint16Ranges != null && device.uint16Addresses != null
                    ? await ExecuteReadPlanAsync(omronFinsNet, device.uint16Addresses, device.uint16Ranges, device.uint16AddressIndex)
                    : await ReadBatchAsync(omronFinsNet, device.uint16Batch.Select(kvp => kvp.Value).ToArray());
                if (readResult.IsSuccess)
                {
                    hadSuccess = true;
                    ushort[] result = omronFinsNet.ByteTransform.TransUInt16(readResult.Content, 0, device.uint16Batch.Count);
                    for (int i = 0; i < device.uint16Batch.Count; i++)
                    {
                        TagData tagData = new(device.uint16Batch[i].Key, DateTime.Now, result[i]);
                        SetTag(tagData, null, device.uniqueTaskId);
                    }
                }
                else if (readResult.ErrorCode == 10000)
                    status.LogError("Please enter the correct format of address.");
                else
                    status.LogError("Failed to read from address. " + readResult.Message);
            }
            catch (Exception ex)
            {
                status.LogError("Failed to read uint16 data in batch. " + ex.Message);
            }
        }
        // uint32 tags take two words each, padded by 1.
        if (device.uint32Batch.Any())
        {
            try
            {
                var readResult = device.uint32Ranges != null && device.uint32PaddedAddresses != null
                    ? await ExecuteReadPlanAsync(omronFinsNet, device.uint32PaddedAddresses, device.uint32Ranges, device.uint32AddressIndex)
                    : await ReadBatchAsync(omronFinsNet, PadAddress(device.uint32Batch.Select(kvp => kvp.Value).ToArray(), 1));
                if (readResult.IsSuccess)
                {
                    hadSuccess = true;
                    uint[] result = omronFinsNet.ByteTransform.TransUInt32(readResult.Content, 0, device.uint32Batch.Count);
                    for (int i = 0; i < device.uint32Batch.Count; i++)
                    {
                        TagData tagData = new(device.uint32Batch[i].Key, DateTime.Now, result[i]);
                        SetTag(tagData, null, device.uniqueTaskId);
                    }
                }
                else if (readResult.ErrorCode == 10000)
                    status.LogError("Please enter the correct format of address.");
                else
                    status.LogError("Failed to read from address. " + readResult.Message);
            }
            catch (Exception ex)
            {
                status.LogError("Failed to read uint32 data in batch. " + ex.Message);
            }
        }
        // uint64 tags take four words each, padded by 3.
        if (device.uint64Batch.Any())
        {
            try
            {
                var readResult = device.uint64Ranges != null && device.uint64PaddedAddresses != null
                    ? await ExecuteReadPlanAsync(omronFinsNet, device.uint64PaddedAddresses, device.uint64Ranges, device.uint64AddressIndex)
                    : await ReadBatchAsync(omronFinsNet, PadAddress(device.uint64Batch.Select(kvp => kvp.Value).ToArray(), 3));
                if (readResult.IsSuccess)
                {
                    hadSuccess = true;
                    ulong[] result = omronFinsNet.ByteTransform.TransUInt64(readResult.Content, 0, device.uint64Batch.Count);
                    for (int i = 0; i < device.uint64Batch.Count; i++)
                    {
                        TagData tagData = new(device.uint64Batch[i].Key, DateTime.Now, result[i]);
                        SetTag(tagData, null, device.uniqueTaskId);
                    }
                }
                else if (readResult.ErrorCode == 10000)
                    status.LogError("Please enter the correct format of address.");
                else
                    status.LogError("Failed to read from address. " + readResult.Message);
            }
            catch (Exception ex)
            {
                status.LogError("Failed to read uint64 data in batch. " + ex.Message);
            }
        }

        // Circuit breaker: evaluate results after all reads complete
        UpdateCircuitBreaker(device, hadSuccess);

        // Awaits one individual read, marks the cycle successful on success and passes the result
        // on; it writes the enclosing method's hadSuccess through the closure, which is why it is
        // a local function.
        async Task ReadTagAsync<T>(Task<OperateResult<T[]>> readTask, string name, string address, double scale)
        {
            OperateResult<T[]> tagResult = await readTask;
            if (tagResult.IsSuccess)
                hadSuccess = true;
            ProcessReadResult(tagResult, name, address, scale);
        }
    }

    /// <summary>
    /// UDP counterpart of the TCP cycle. On recovery it rebuilds the client and uses the new one
    /// for the rest of this cycle instead of reconnecting, and the grouped reads go straight to the
    /// stored plans without the ReadBatchAsync fallback.
    /// </summary>
    private async Task ProcessReadAsync(OmronFinsUdp omronFinsUdp, FinsConfigTask device)
    {
        // Circuit breaker: skip polling if this target has too many consecutive failures
        if (device.circuitOpen)
        {
            if (DateTime.Now - device.circuitOpenedAt < TimeSpan.FromMilliseconds(CIRCUIT_BREAKER_RECOVERY_MS))
            {
                return; // Cooldown period, skip this cycle
            }
            // Cooldown elapsed — attempt UDP client recreation (no live connection to reconnect; recreate the client object)
            omronFinsUdp = TryReconnectUdp(device);
            // Null means the rebuild threw, the url no longer parsed, or another task held the
            // reconnect lock; each case restarts this task's cooldown.
            if (omronFinsUdp == null)
            {
                device.circuitOpenedAt = DateTime.Now;
                return; // Recreation failed, stay open, will be retried after next cooldown
            }
            // UDP client recreated — fall through to normal processing
        }

        bool hadSuccess = false;
        foreach (FinsConfigData n in device.dataVal)
        {
            if (string.Compare(n.type.ToLower(), "bool", true) == 0 || string.Compare(n.type.ToLower(), "boolean", true) == 0)
            {
                try
                {
                    if (n.batch >= 0)
                    {
                        await ReadTagAsync(omronFinsUdp.ReadBoolAsync(n.address, (ushort)n.batch), n.name, n.address, n.scale);
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Failed to read from address " + n.address + ".");
                }
            }
            else if (string.Compare(n.type.ToLower(), "double", true) == 0 || string.Compare(n.type.ToLower(), "real64", true) == 0)
            {
                try
                {
                    if (n.batch >= 0)
                    {
                        await ReadTagAsync(omronFinsUdp.ReadDoubleAsync(n.address, (ushort)n.batch), n.name, n.address, n.scale);
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Failed to read from address " + n.address + ".");
                }
            }
            else if (string.Compare(n.type.ToLower(), "float", true) == 0 || string.Compare(n.type.ToLower(), "real32", true) == 0)
            {
                try
                {
                    if (n.batch >= 0)
                    {
                        await ReadTagAsync(omronFinsUdp.ReadFloatAsync(n.address, (ushort)n.batch), n.name, n.address, n.scale);
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Failed to read from address " + n.address + ".");
                }
            }
            else if (string.Compare(n.type.ToLower(), "int16", true) == 0 || string.Compare(n.type.ToLower(), "short", true) == 0)
            {
                try
                {
                    if (n.batch >= 0)
                    {
                        await ReadTagAsync(omronFinsUdp.ReadInt16Async(n.address, (ushort)n.batch), n.name, n.address, n.scale);
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Failed to read from address " + n.address);
                }
            }
            else if (string.Compare(n.type.ToLower(), "int32", true) == 0 || string.Compare(n.type.ToLower(), "int", true) == 0)
            {
                try
                {
                    if (n.batch >= 0)
                    {
                        await ReadTagAsync(omronFinsUdp.ReadInt32Async(n.address, (ushort)n.batch), n.name, n.address, n.scale);
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Failed to read from address " + n.address);
                }
            }
            else if (string.Compare(n.type.ToLower(), "int64", true) == 0 || string.Compare(n.type.ToLower(), "long", true) == 0)
            {
                try
                {
                    if (n.batch >= 0)
                    {
                        await ReadTagAsync(omronFinsUdp.ReadInt64Async(n.address, (ushort)n.batch), n.name, n.address, n.scale);
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Failed to read from address " + n.address);
                }
            }
            else if (string.Compare(n.type.ToLower(), "uint16", true) == 0 || string.Compare(n.type.ToLower(), "ushort", true) == 0)
            {
                try
                {
                    if (n.batch >= 0)
                    {
                        await ReadTagAsync(omronFinsUdp.ReadUInt16Async(n.address, (ushort)n.batch), n.name, n.address, n.scale);
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Failed to read from address " + n.address);
                }
            }
            else if (string.Compare(n.type.ToLower(), "uint32", true) == 0 || string.Compare(n.type.ToLower(), "uint", true) == 0)
            {
                try
                {
                    if (n.batch >= 0)
                    {
                        await ReadTagAsync(omronFinsUdp.ReadUInt32Async(n.address, (ushort)n.batch), n.name, n.address, n.scale);
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Failed to read form address " + n.address);
                }
            }
            else if (string.Compare(n.type.ToLower(), "uint64", true) == 0 || string.Compare(n.type.ToLower(), "ulong", true) == 0)
            {
                try
                {
                    if (n.batch >= 0)
                    {
                        await ReadTagAsync(omronFinsUdp.ReadUInt64Async(n.address, (ushort)n.batch), n.name, n.address, n.scale);
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Failed to read from address " + n.address);
                }
            }
            else
            {
                status.LogError($"Failed to read from the tag name({n.name}) of {n.address} with the type of ({n.type}).");
            }
        }

        // omronFinsUdp here is the rebuilt client after a recovery, not the one IOBuilder passed
        // in.
        if (device.boolBatch.Any())
        {
            try
            {
                DateTime time = DateTime.Now;
                foreach (var kvp in await ReadBooleanTagsAsync(device.boolBatch, omronFinsUdp, device.reverse, device))
                {
                    hadSuccess = true;
                    TagData tagData = new(kvp.Key, time, kvp.Value);
                    SetTag(tagData, null, device.uniqueTaskId);
                }
            }
            catch (Exception ex)
            {
                status.LogError("Failed to read bool data in batch. " + ex.Message);
            }
        }
        if (device.doubleBatch.Any())
        {
            try
            {
                // The plan fields are read directly; ProcessBatch stores a non-null, possibly
                // empty, plan for every numeric type before the first cycle.
                var readResult = await ExecuteReadPlanAsync(omronFinsUdp, device.doublePaddedAddresses!, device.doubleRanges!, device.doubleAddressIndex!);
                if (readResult.IsSuccess)
                {
                    hadSuccess = true;
                    double[] result = omronFinsUdp.ByteTransform.TransDouble(readResult.Content, 0, device.doubleBatch.Count);
                    for (int i = 0; i < device.doubleBatch.Count; i++)
                    {
                        TagData tagData = new(device.doubleBatch[i].Key, DateTime.Now, result[i]);
                        SetTag(tagData, null, device.uniqueTaskId);
                    }
                }
                else if (readResult.ErrorCode == 10000)
                    status.LogError("Please enter the correct format of address.");
                else
                    status.LogError("Failed to read from address. " + readResult.Message);
            }
            catch (Exception ex)
            {
                status.LogError("Failed to read double data in batch. " + ex.Message);
            }
        }
        if (device.floatBatch.Any())
        {
            try
            {
                var readResult = await ExecuteReadPlanAsync(omronFinsUdp, device.floatPaddedAddresses!, device.floatRanges!, device.floatAddressIndex!);
                if (readResult.IsSuccess)
                {
                    hadSuccess = true;
                    float[] result = omronFinsUdp.ByteTransform.TransSingle(readResult.Content, 0, device.floatBatch.Count);
                    for (int i = 0; i < device.floatBatch.Count; i++)
                    {
                        TagData tagData = new(device.floatBatch[i].Key, DateTime.Now, result[i]);
                        SetTag(tagData, null, device.uniqueTaskId);
                    }
                }
                else if (readResult.ErrorCode == 10000)
                    status.LogError("Please enter the correct format of address.");
                else
                    status.LogError("Failed to read from address. " + readResult.Message);
            }
            catch (Exception ex)
            {
                status.LogError("Failed to read float data in batch. " + ex.Message);
            }
        }
        if (device.int16Batch.Any())
        {
            try
            {
                var readResult = await ExecuteReadPlanAsync(omronFinsUdp, device.int16Addresses!, device.int16Ranges!, device.int16AddressIndex!);
                if (readResult.IsSuccess)
                {
                    hadSuccess = true;
                    short[] result = omronFinsUdp.ByteTransform.TransInt16(readResult.Content, 0, device.int16Batch.Count);
                    for (int i = 0; i < device.int16Batch.Count; i++)
                    {
                        TagData tagData = new(device.int16Batch[i].Key, DateTime.Now, result[i]);
                        SetTag(tagData, null, device.uniqueTaskId);
                    }
                }
                else if (readResult.ErrorCode == 10000)
                    status.LogError("Please enter the correct format of address.");
                else
                    status.LogError("Failed to read from address. " + readResult.Message);
            }
            catch (Exception ex)
            {
                status.LogError("Failed to read int16 data in batch. " + ex.Message);
            }
        }
        if (device.int32Batch.Any())
        {
            try
            {
                var readResult = await ExecuteReadPlanAsync(omronFinsUdp, device.int32PaddedAddresses!, device.int32Ranges!, device.int32AddressIndex!);
                if (readResult.IsSuccess)
                {
                    hadSuccess = true;
                    int[] result = omronFinsUdp.ByteTransform.TransInt32(readResult.Content, 0, device.int32Batch.Count);
                    for (int i = 0; i < device.int32Batch.Count; i++)
                    {
                        TagData tagData = new(device.int32Batch[i].Key, DateTime.Now, result[i]);
                        SetTag(tagData, null, device.uniqueTaskId);
                    }
                }
                else if (readResult.ErrorCode == 10000)
                    status.LogError("Please enter the correct format of address.");
                else
                    status.LogError("Failed to read from address. " + readResult.Message);
            }
            catch (Exception ex)
            {
                status.LogError("Failed to read int32 data in batch. " + ex.Message);
            }
        }
        if (device.int64Batch.Any())
        {
            try
            {
                var readResult = await ExecuteReadPlanAsync(omronFinsUdp, device.int64PaddedAddresses!, device.int64Ranges!, device.int64AddressIndex!);
                if (readResult.IsSuccess)
                {
                    hadSuccess = true;
                    long[] result = omronFinsUdp.ByteTransform.TransInt64(readResult.Content, 0, device.int64Batch.Count);
                    for (int i = 0; i < device.int64Batch.Count; i++)
                    {
                        TagData tagData = new(device.int64Batch[i].Key, DateTime.Now, result[i]);
                        SetTag(tagData, null, device.uniqueTaskId);
                    }
                }
                else if (readResult.ErrorCode == 10000)
                    status.LogError("Please enter the correct format of address.");
                else
                    status.LogError("Failed to read from address. " + readResult.Message);
            }
            catch (Exception ex)
            {
                status.LogError("Failed to read int64 data in batch. " + ex.Message);
            }
        }
        if (device.uint16Batch.Any())
        {
            try
            {
                var readResult = await ExecuteReadPlanAsync(omronFinsUdp, device.uint16Addresses!, device.uint16Ranges!, device.uint16AddressIndex!);
                if (readResult.IsSuccess)
                {
                    hadSuccess = true;
                    ushort[] result = omronFinsUdp.ByteTransform.TransUInt16(readResult.Content, 0, device.uint16Batch.Count);
                    for (int i = 0; i < device.uint16Batch.Count; i++)
                    {
                        TagData tagData = new(device.uint16Batch[i].Key, DateTime.Now, result[i]);
                        SetTag(tagData, null, device.uniqueTaskId);
                    }
                }
                else if (readResult.ErrorCode == 10000)
                    status.LogError("Please enter the correct format of address.");
                else
                    status.LogError("Failed to read from address. " + readResult.Message);
            }
            catch (Exception ex)
            {
                status.LogError("Failed to read uint16 data in batch. " + ex.Message);
            }
        }
        if (device.uint32Batch.Any())
        {
            try
            {
                var readResult = await ExecuteReadPlanAsync(omronFinsUdp, device.uint32PaddedAddresses!, device.uint32Ranges!, device.uint32AddressIndex!);
                if (readResult.IsSuccess)
                {
                    hadSuccess = true;
                    uint[] result = omronFinsUdp.ByteTransform.TransUInt32(readResult.Content, 0, device.uint32Batch.Count);
                    for (int i = 0; i < device.uint32Batch.Count; i++)
                    {
                        TagData tagData = new(device.uint32Batch[i].Key, DateTime.Now, result[i]);
                        SetTag(tagData, null, device.uniqueTaskId);
                    }
                }
                else if (readResult.ErrorCode == 10000)
                    status.LogError("Please enter the correct format of address.");
                else
                    status.LogError("Failed to read from address. " + readResult.Message);
            }
            catch (Exception ex)
            {
                status.LogError("Failed to read uint32 data in batch. " + ex.Message);
            }
        }
        if (device.uint64Batch.Any())
        {
            try
            {
                var readResult = await ExecuteReadPlanAsync(omronFinsUdp, device.uint64PaddedAddresses!, device.uint64Ranges!, device.uint64AddressIndex!);
                if (readResult.IsSuccess)
                {
                    hadSuccess = true;
                    ulong[] result = omronFinsUdp.ByteTransform.TransUInt64(readResult.Content, 0, device.uint64Batch.Count);
                    for (int i = 0; i < device.uint64Batch.Count; i++)
                    {
                        TagData tagData = new(device.uint64Batch[i].Key, DateTime.Now, result[i]);
                        SetTag(tagData, null, device.uniqueTaskId);
                    }
                }
                else if (readResult.ErrorCode == 10000)
                    status.LogError("Please enter the correct format of address.");
                else
                    status.LogError("Failed to read from address. " + readResult.Message);
            }
            catch (Exception ex)
            {
                status.LogError("Failed to read uint64 data in batch. " + ex.Message);
            }
        }

        // Circuit breaker: evaluate results after all reads complete
        UpdateCircuitBreaker(device, hadSuccess);

        // Same closure as in the TCP cycle: a successful individual read sets this method's
        // hadSuccess.
        async Task ReadTagAsync<T>(Task<OperateResult<T[]>> readTask, string name, string address, double scale)
        {
            OperateResult<T[]> tagResult = await readTask;
            if (tagResult.IsSuccess)
                hadSuccess = true;
            ProcessReadResult(tagResult, name, address, scale);
        }
    }

    /// <summary>
    /// Breaker state per task, traced with threshold 3: the first two failed cycles only count; the
    /// third opens the breaker, stamps the time and marks the task down; further failures while
    /// open restart the cooldown; the first cycle with any success closes it, marks the task up and
    /// zeroes the count.
    /// </summary>
    private void UpdateCircuitBreaker(FinsConfigTask device, bool hadSuccess)
    {
        if (hadSuccess)
        {
            if (device.circuitOpen)
            {
                // Recovery: reset circuit breaker
                device.circuitOpen = false;
                status.LogSuccess($"Target {device.url} recovered, resuming normal polling.");
                SetTaskStatus(device, true);
            }
            // Any success clears the count, so only consecutive failed cycles can open the
            // breaker.
            device.consecutiveFailures = 0;
        }
        else
        {
            // Failures keep counting while the breaker is open; the !circuitOpen test keeps the
            // warning and status change from repeating.
            device.consecutiveFailures++;
            if (device.consecutiveFailures >= CIRCUIT_BREAKER_THRESHOLD && !device.circuitOpen)
            {
                device.circuitOpen = true;
                device.circuitOpenedAt = DateTime.Now;
                status.LogWarning($"Target {device.url} unreachable after {CIRCUIT_BREAKER_THRESHOLD} cycles. Polling suspended for {CIRCUIT_BREAKER_RECOVERY_MS / 1000}s.");
                SetTaskStatus(device, false);
            }
            else if (device.circuitOpen)
            {
                // Already open — reset cooldown timer
                device.circuitOpenedAt = DateTime.Now;
            }
        }
    }

    /// <summary>
    /// Shutdown: closes each cached TCP connection, then empties the TCP client and lock
    /// dictionaries so a new start creates them afresh.
    /// </summary>
    protected override void StopDevices()
    {
        status.LogInformation("Stopping Fins...");
        if (omronFinsNet_list.Any())
        {
            foreach (KeyValuePair<string, OmronFinsNet> n in omronFinsNet_list)
            {
                // ConnectClose runs once per dictionary entry, however many tasks shared that
                // client.
                n.Value.ConnectClose();
            }
            omronFinsNet_list.Clear();
        }
        _reconnectLocks.Clear();
    }

    /// <summary>
    /// Attempt TCP reconnection for circuit breaker recovery with semaphore guard.
    /// Uses SemaphoreSlim.Wait(0) (non-blocking) so only one task per connection key
    /// attempts reconnection at a time — prevents cross-task contention on the FINS protocol stream.
    /// ConnectClose then ConnectServer forces a fresh TCP connection.
    /// </summary>
    private bool TryReconnectTcp(OmronFinsNet omronFinsNet, FinsConfigTask device)
    {
        // Same key format as StartTask and IOBuilder, so tasks sharing one client also share one
        // lock.
        string connectionKey = $"{device.url}/{device.dataFormat}";
        var semaphore = _reconnectLocks.GetOrAdd(connectionKey, _ => new SemaphoreSlim(1, 1));

        // Non-blocking acquire — if another task is already reconnecting this connection, skip
        if (!semaphore.Wait(0))
        {
            // Returning false here counts as a failed reconnect in the caller and restarts that
            // task's cooldown.
            status.LogInformation($"Reconnection already in progress for {device.url}, skipping.");
            return false;
        }

        // The try starts only after the semaphore was acquired, so the finally releases only a
        // semaphore this call actually took.
        try
        {
            status.LogInformation($"Circuit breaker recovery: attempting TCP reconnection to {device.url}...");
            omronFinsNet.ConnectClose();
            OperateResult result = omronFinsNet.ConnectServer();
            if (result.IsSuccess)
            {
                status.LogSuccess($"Circuit breaker recovery: TCP reconnection to {device.url} succeeded.");
                return true;
            }
            else
            {
                status.LogWarning($"Circuit breaker recovery: TCP reconnection to {device.url} failed. {result.Message}");
                return false;
            }
        }
        catch (Exception ex)
        {
            status.LogWarning($"Circuit breaker recovery: TCP reconnection to {device.url} threw exception. {ex.Message}");
            return false;
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Recreate UDP client for circuit breaker recovery — same guard pattern.
    /// UDP has no live connection to reconnect, so we recreate the client object and update
    /// the omronFinsUdp_list entry. Process* methods check omronFinsUdp_list each cycle,
    /// so the next poll cycle will pick up the new client automatically.
    /// </summary>
    private OmronFinsUdp? TryReconnectUdp(FinsConfigTask device)
    {
        // Same key and lock as TryReconnectTcp, so the two recovery paths for one key cannot run
        // at once.
        string connectionKey = $"{device.url}/{device.dataFormat}";
        var semaphore = _reconnectLocks.GetOrAdd(connectionKey, _ => new SemaphoreSlim(1, 1));

        if (!semaphore.Wait(0))
        {
            status.LogInformation($"Reconnection already in progress for {device.url}, skipping.");
            return null;
        }

        try
        {
            // Re-parses the url because the new client needs ip and port again; a parse failure
            // returns null and keeps the old client in the dictionary.
            if (!Common.ReadServerSetting(device.url, out string? ip, out int port, 9600))
            {
                status.LogWarning($"Circuit breaker recovery: invalid address {device.url}.");
                return null;
            }
            status.LogInformation($"Circuit breaker recovery: recreating UDP client for {device.url}...");
            // Built with the same settings StartTask uses, taken from the recovering task,
            // including a new log hook that feeds WriteLog for that task.
            var newClient = new OmronFinsUdp(ip, port)
            {
                ReceiveTimeOut = device.timeout,
                DA1 = device.DA1,
                DA2 = device.DA2,
                DNA = device.DNA,
                ICF = device.ICF,
                SA1 = device.SA1,
                SA2 = device.SA2,
                SNA = device.SNA,
                SID = device.SID,
            };
            newClient.ByteTransform.DataFormat = device.dataFormat;
            newClient.ByteTransform.IsStringReverseByteWord = device.reverse;
            newClient.LogNet = new LogNetSingle("");
            newClient.LogNet.BeforeSaveToFile += new EventHandler<HslEventArgs>((o, e) => WriteLog(e, device));
            // The indexer inserts or overwrites, so the entry is replaced even if another task's
            // StartTask created it; every task sharing this key uses the new client from its next
            // callback.
            omronFinsUdp_list[connectionKey] = newClient;
            status.LogSuccess($"Circuit breaker recovery: UDP client for {device.url} recreated.");
            return newClient;
        }
        catch (Exception ex)
        {
            status.LogWarning($"Circuit breaker recovery: UDP reconnection to {device.url} threw exception. {ex.Message}");
            return null;
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Publishes one individually read tag: on success it scales the elements where needed and sets
    /// the whole array as the tag value; on failure it only logs.
    /// </summary>
    private void ProcessReadResult<T>(OperateResult<T[]> readResult, string name, string address, double scale)
    {
        if (readResult.IsSuccess)
        {
            // Scaling is skipped for scale 1 and for string and bool arrays. An int16 read of 250
            // with scale 0.1 becomes 25 after converting to double, multiplying and converting
            // back through ParseAPI.ChangeType.
            if (scale != 1 && typeof(T) != typeof(string) && typeof(T) != typeof(bool))
            {
                for (int i = 0; i < readResult.Content.Length; i++)
                {
                    // Elements are overwritten in place in readResult.Content, so the array
                    // published below holds the scaled values.
                    readResult.Content[i] = ParseAPI.ChangeType<T>(ParseAPI.ChangeType<double>(readResult.Content[i]) * scale);
                }
            }
            var value = (T[])readResult.Content;
            TagData tagData = new(name, DateTime.Now, value);
            // Called with the tag data alone, unlike the batch paths, which also pass null and the
            // task's uniqueTaskId.
            SetTag(tagData);
        }
        else if (readResult.ErrorCode == 10000)
        {
            status.LogError("Please enter the correct format of address (" + address + ").");
        }
        else
            status.LogError("Failed to read from address " + address + ". " + readResult.Message);
    }

    /// <summary>
    /// Ad hoc batched read for when no plan is stored: groups the addresses into ranges, reads each
    /// range once and copies two bytes per requested address into a buffer laid out in input order.
    /// Any failed range fails the whole batch.
    /// </summary>
    private async Task<OperateResult<byte[]>> ReadBatchAsync(OmronFinsUdp device, string[] addresses)
    {
        // Two bytes per requested address, in the caller's order, which is the order the typed
        // Trans* decoders rely on.
        var allBytes = new byte[addresses.Length * 2];
        var addressIndex = new Dictionary<string, int>();
        Regex regex = new(@"^([A-Za-z]+)(\d+)$");
        for (int i = 0; i < addresses.Length; i++)
        {
            // Only used as a membership test; with duplicate addresses the last index wins, but
            // the copy loop below fills every duplicate slot anyway.
            addressIndex[addresses[i]] = i;
        }
        // Group into contiguous ranges (max 255 words/read per FINS protocol)
        var ranges = GroupContiguousRanges(addresses);
        // Read each range, expand to exact addresses
        foreach (var (startAddress, wordCount) in ranges)
        {
            // One request per range; a range can span unrequested words between requested ones,
            // which are read and then ignored.
            var readResult = await device.ReadAsync(startAddress, (ushort)wordCount);
            if (!readResult.IsSuccess)
            {
                // The first failed range ends the method and its error is handed back, so no
                // partial buffer is returned.
                return OperateResult.CreateFailedResult<byte[]>(readResult);
            }
            // Extract data for each requested address
            var match = regex.Match(startAddress);
            if (match.Success)
            {
                string prefix = match.Groups[1].Value;
                int baseNum = int.Parse(match.Groups[2].Value);
                for (int w = 0; w < wordCount; w++)
                {
                    // Rebuilds each word's address from prefix and number, so a range starting at
                    // D100 with 6 words checks D100 through D105 against the requested addresses.
                    string wordAddr = $"{prefix}{baseNum + w}";
                    if (addressIndex.ContainsKey(wordAddr))
                    {
                        // A linear scan, so every slot holding this address, duplicates included,
                        // receives the word.
                        for (int k = 0; k < addresses.Length; k++)
                            if (addresses[k] == wordAddr)
                                Array.Copy(readResult.Content, w * 2, allBytes, k * 2, 2);
                    }
                }
            }
            else
            {
                // Fallback: exact address match, single word
                if (addressIndex.ContainsKey(startAddress))
                {
                    // Addresses not of the letters-plus-digits form were read as their own
                    // one-word range; at most two bytes are copied into their slot.
                    for (int k = 0; k < addresses.Length; k++)
                        if (addresses[k] == startAddress)
                            Array.Copy(readResult.Content, 0, allBytes, k * 2, Math.Min(readResult.Content.Length, 2));
                }
            }
        }
        return OperateResult.CreateSuccessResult(allBytes);
    }

    /// <summary>
    /// TCP overload with identical steps against OmronFinsNet; used by ProcessReadAsync and the
    /// boolean helpers when the task has no stored plan.
    /// </summary>
    private async Task<OperateResult<byte[]>> ReadBatchAsync(OmronFinsNet device, string[] addresses)
    {
        var allBytes = new byte[addresses.Length * 2];
        var addressIndex = new Dictionary<string, int>();
        Regex regex = new(@"^([A-Za-z]+)(\d+)$");
        for (int i = 0; i < addresses.Length; i++)
        {
            addressIndex[addresses[i]] = i;
        }
        // Group into contiguous ranges (max 255 words/read per FINS protocol)
        var ranges = GroupContiguousRanges(addresses);
        // Read each range, expand to exact addresses
        foreach (var (startAddress, wordCount) in ranges)
        {
            var readResult = await device.ReadAsync(startAddress, (ushort)wordCount);
            if (!readResult.IsSuccess)
            {
                return OperateResult.CreateFailedResult<byte[]>(readResult);
            }
            // Extract data for each requested address
            var match = regex.Match(startAddress);
            if (match.Success)
            {
                string prefix = match.Groups[1].Value;
                int baseNum = int.Parse(match.Groups[2].Value);
                for (int w = 0; w < wordCount; w++)
                {
                    string wordAddr = $"{prefix}{baseNum + w}";
                    if (addressIndex.ContainsKey(wordAddr))
                    {
                        for (int k = 0; k < addresses.Length; k++)
                            if (addresses[k] == wordAddr)
                                Array.Copy(readResult.Content, w * 2, allBytes, k * 2, 2);
                    }
                }
            }
            else
            {
                // Fallback: exact address match, single word
                if (addressIndex.ContainsKey(startAddress))
                {
                    for (int k = 0; k < addresses.Length; k++)
                        if (addresses[k] == startAddress)
                            Array.Copy(readResult.Content, 0, allBytes, k * 2, Math.Min(readResult.Content.Length, 2));
                }
            }
        }
        return OperateResult.CreateSuccessResult(allBytes);
    }

    /// <summary>
    /// Reads the batch-less boolean tags of a TCP task and returns tag name to value for those read
    /// successfully. With a task, the split into timer, word-bit and direct tags comes from
    /// ProcessBatch; without one, the same split is done here from boolBatch.
    /// </summary>
    private async Task<Dictionary<string, bool>> ReadBooleanTagsAsync(List<KeyValuePair<string, string>> boolBatch, OmronFinsNet omronFinsNet, bool reverse, FinsConfigTask? task = null)
    {
        var result = new Dictionary<string, bool>();
        if (!boolBatch.Any())
            return result;
        // Get collections from task or create empty ones if task is null
        var wordTags = task?.wordTags ?? new List<KeyValuePair<string, string>>();
        var directBooleanTags = task?.directBooleanTags ?? new List<KeyValuePair<string, string>>();
        var timTags = task?.timTags ?? new List<KeyValuePair<string, string>>();
        // If task is null, populate the empty collections by parsing boolBatch
        if (task == null)
        {
            // The split rules mirror ProcessBatch: the "TIM" prefix is tested first, then
            // "address.bit" with a numeric bit, and everything else is direct.
            wordTags = new List<KeyValuePair<string, string>>();
            directBooleanTags = new List<KeyValuePair<string, string>>();
            timTags = new List<KeyValuePair<string, string>>();

            foreach (var kvp in boolBatch)
            {
                // Parse TIM addresses (TIM500, TIM501, etc.)
                if (kvp.Value.StartsWith("TIM"))
                {
                    timTags.Add(kvp);
                }
                else
                {
                    string[] addressParts = kvp.Value.Split('.');
                    // "D100.3" becomes a word bit, while "D100" and "D100.x" are direct; "TIM5.2"
                    // is a timer tag because the prefix check comes first.
                    if (addressParts.Length == 2 && int.TryParse(addressParts[1], out int bitIndex))
                    {
                        wordTags.Add(kvp); // Individual bit from a word
                    }
                    else
                    {
                        directBooleanTags.Add(kvp); // Direct boolean address
                    }
                }
            }
        }
        // Batch TIM timer flag reads
        if (timTags.Any())
        {
            // The three groups run in sequence against one client and write into the same result
            // dictionary; a logged read failure in one group does not stop the others, though an
            // exception ends them all.
            await ProcessTIMTagsAsync(timTags, omronFinsNet, result);
        }
        // Batch word reads for individual bits
        if (wordTags.Any())
        {
            await ProcessWordTagsAsync(wordTags, omronFinsNet, reverse, result, task);
        }
        // Batch direct boolean reads
        if (directBooleanTags.Any())
        {
            await ProcessDirectBooleanTagsAsync(directBooleanTags, omronFinsNet, reverse, result, task);
        }
        return result;
    }

    /// <summary>
    /// Reads timer flags named "TIMn": the number after "TIM" is parsed, and a non-numeric suffix
    /// throws out to the caller's catch. It then sorts by number, groups consecutive numbers into
    /// runs of at most 255, and reads each run with one ReadBoolAsync.
    /// </summary>
    private async Task ProcessTIMTagsAsync(List<KeyValuePair<string, string>> timTags, OmronFinsNet omronFinsNet, Dictionary<string, bool> result)
    {
        if (timTags == null || timTags.Count == 0)
            return;

        // Parse TIM timer flags and sort by timer number
        var timersWithNumbers = timTags.Select(kvp => new
        {
            kvp.Key,
            kvp.Value,
            Number = int.Parse(kvp.Value.Substring(3))
        }).OrderBy(x => x.Number).ToList();

        // Group contiguous timer ranges (max 255 flags per read)
        var groups = new List<List<(string Key, int Number, ushort StartAddress)>>();
        // Each entry keeps the tag name, its number and that number as the ushort start address
        // used for the read.
        var currentGroup = new List<(string Key, int Number, ushort StartAddress)>();

        foreach (var timer in timersWithNumbers)
        {
            if (currentGroup.Count == 0)
            {
                currentGroup.Add((timer.Key, timer.Number, (ushort)timer.Number));
            }
            else
            {
                var last = currentGroup.Last();
                // TIM500, TIM501 and TIM503 form the runs [500, 501] and [503]. A repeated number
                // is not last+1, so a duplicate starts a run of its own and is read separately.
                if (timer.Number == last.Number + 1 && currentGroup.Count < 255)
                {
                    currentGroup.Add((timer.Key, timer.Number, (ushort)timer.Number));
                }
                else
                {
                    groups.Add(currentGroup);
                    currentGroup = new List<(string Key, int Number, ushort StartAddress)>
                    {
                        (timer.Key, timer.Number, (ushort)timer.Number)
                    };
                }
            }
        }

        if (currentGroup.Count > 0)
        {
            groups.Add(currentGroup);
        }

        // Process each group with a single ReadBoolAsync call
        foreach (var group in groups)
        {
            if (group.Count == 0)
                continue;

            ushort startingAddress = group.First().StartAddress;
            ushort count = (ushort)group.Count;
            // Reads count flags starting at the run's first timer, for example "TIM500" with 2.
            OperateResult<bool[]> readResult = await omronFinsNet.ReadBoolAsync($"TIM{startingAddress}", count);
            if (readResult.IsSuccess)
            {
                for (int idx = 0; idx < group.Count; idx++)
                {
                    // Flag idx belongs to the idx-th tag of the run because the run was built from
                    // the sorted list in ascending order.
                    result[group[idx].Key] = readResult.Content[idx];
                }
            }
            else
            {
                // A failed run is logged and its tags stay absent from the result; the remaining
                // runs are still read.
                if (readResult.ErrorCode == 10000)
                {
                    status.LogError($"Please enter the correct format of address ({startingAddress} with batch {count}).");
                }
                else
                {
                    status.LogError($"Failed to read from address {startingAddress} with batch {count}. " + readResult.Message);
                }
            }
        }
    }

    /// <summary>
    /// Reads the words that hold "address.bit" tags, decodes each word into 16 bits and sets each
    /// tag from its bit. Uses the task's stored word plan when present, otherwise a one-off
    /// ReadBatchAsync over the distinct base addresses.
    /// </summary>
    private async Task ProcessWordTagsAsync(List<KeyValuePair<string, string>> wordTags, OmronFinsNet omronFinsNet, bool reverse, Dictionary<string, bool> result, FinsConfigTask? task = null)
    {
        // Both paths return two bytes per base address, in base-address order.
        var readResult= task?.wordBoolRanges != null && task.wordHeaders != null
            ? await ExecuteReadPlanAsync(omronFinsNet, task.wordHeaders, task.wordBoolRanges, task.wordHeaderIndex)
            : await ReadBatchAsync(omronFinsNet,
            wordTags.Select(kvp => kvp.Value.Split('.')[0]).Distinct().ToArray()); // Remove the .bitIndex part
        if (readResult.IsSuccess)
        {
            // The headers must be in the same order as the bytes read; with a task this is
            // task.wordHeaders, the array the plan was built on.
            var headers = task?.wordHeaders ?? wordTags.Select(kvp => kvp.Value.Split('.')[0]).Distinct().ToArray();
            var addressBitCache = new Dictionary<string, bool[]>();
            int pos = 0;
            foreach (var header in headers)
            {
                // Stops caching once the buffer runs out, so headers without bytes miss the cache
                // and their tags read false below.
                if (pos + 1 < readResult.Content.Length)
                {
                    var wordBytes = new byte[] { readResult.Content[pos], readResult.Content[pos + 1] };
                    if (reverse)
                    {
                        // With reverse set, the two bytes of the word are swapped before being
                        // decoded into bits.
                        wordBytes = wordBytes.Reverse().ToArray();
                    }
                    // Sixteen booleans per word, indexed by the bit number written after the dot.
                    var bits = omronFinsNet.ByteTransform.TransBool(wordBytes, 0, 16); // 16 bits per word
                    addressBitCache[header] = bits;
                    pos += 2;
                }
            }
            // Extract the specific bits from cache
            foreach (var kvp in wordTags)
            {
                string[] addressParts = kvp.Value.Split('.');
                string baseAddress = addressParts[0];
                int bitIndex = int.Parse(addressParts[1]);
                // "D100.3" takes bit 3 of D100's cached word; a bit number of 16 or more, or a
                // base missing from the cache, gives false rather than an error.
                if (addressBitCache.ContainsKey(baseAddress) && bitIndex < addressBitCache[baseAddress].Length)
                {
                    result[kvp.Key] = addressBitCache[baseAddress][bitIndex];
                }
                else
                {
                    result[kvp.Key] = false;
                }
            }
        }
        else
        {
            // On failure the word-bit tags are removed from the result, so no value is published
            // for them this cycle.
            HandleReadError(readResult, "word addresses");
            foreach (var kvp in wordTags)
            {
                result.Remove(kvp.Key);
            }
        }
    }

    /// <summary>
    /// Reads plain boolean addresses; tags that share an address are grouped so each address is
    /// read once and its value given to all of them.
    /// </summary>
    private async Task ProcessDirectBooleanTagsAsync(List<KeyValuePair<string, string>> directBooleanTags, OmronFinsNet omronFinsNet, bool reverse, Dictionary<string, bool> result, FinsConfigTask? task = null)
    {
        if (!directBooleanTags.Any())
            return;
        // Optimize reads by grouping tags that refer to the same address
        // This reduces multiple reads of the same address (e.g., CIO0 byte 0 and CIO0 byte 1)
        var addressGroups = directBooleanTags.GroupBy(tag => tag.Value).ToDictionary(g => g.Key, g => g.ToList());
        // Get unique addresses to read
        string[] uniqueAddresses = addressGroups.Keys.ToArray();
        OperateResult<byte[]> readResult;
        // With the task's plan, the unique addresses come from ProcessBatch; they are the same
        // distinct values as the keys of addressGroups, so the lookup below finds each one.
        if (task?.directBoolRanges != null && task.directUniqueAddresses != null)
        {
            uniqueAddresses = task.directUniqueAddresses;
            readResult = await ExecuteReadPlanAsync(omronFinsNet, uniqueAddresses, task.directBoolRanges, task.directAddressIndex);
        }
        else
            readResult = await ReadBatchAsync(omronFinsNet, uniqueAddresses);
        if (readResult.IsSuccess)
        {
            for (int i = 0; i < uniqueAddresses.Length; i++)
            {
                string address = uniqueAddresses[i];
                // Every address in the list has at least one tag, since the list was built from
                // these same tags.
                List<KeyValuePair<string, string>> tagsForAddress = addressGroups[address];
                bool boolValue = false;
                // Parse the data for this specific address
                int wordIndex = i * 2; // Each address takes up one word (2 bytes)
                // Address i owns bytes 2i and 2i+1; if the buffer is shorter, its tags are set to
                // false.
                if (wordIndex + 1 < readResult.Content.Length)
                {
                    var wordBytes = new byte[] { readResult.Content[wordIndex], readResult.Content[wordIndex + 1] };
                    if (reverse)
                        wordBytes = wordBytes.Reverse().ToArray();
                    boolValue = omronFinsNet.ByteTransform.TransBool(wordBytes, 0);
                }
                // Assign the same value to all tags that reference this address
                foreach (var kvp in tagsForAddress)
                {
                    result[kvp.Key] = boolValue;
                }
            }
        }
        else
        {
            // On failure every direct boolean tag is removed from the result, and the log names
            // all the addresses in the batch.
            HandleReadError(readResult, "batch of direct boolean addresses (" + string.Join(", ", uniqueAddresses) + ")");
            foreach (var kvp in addressGroups)
            {
                foreach (var tag in kvp.Value)
                {
                    result.Remove(tag.Key);
                }
            }
        }
    }

    /// <summary>
    /// UDP overload of ReadBooleanTagsAsync; same split and the same three group readers, called
    /// with the UDP client.
    /// </summary>
    private async Task<Dictionary<string, bool>> ReadBooleanTagsAsync(List<KeyValuePair<string, string>> boolBatch, OmronFinsUdp omronFinsUdp, bool reverse, FinsConfigTask? task = null)
    {
        var result = new Dictionary<string, bool>();
        if (!boolBatch.Any())
            return result;
        // Get collections from task or create empty ones if task is null
        var wordTags = task?.wordTags ?? new List<KeyValuePair<string, string>>();
        var directBooleanTags = task?.directBooleanTags ?? new List<KeyValuePair<string, string>>();
        var timTags = task?.timTags ?? new List<KeyValuePair<string, string>>();
        // If task is null, populate the empty collections by parsing boolBatch
        if (task == null)
        {
            wordTags = new List<KeyValuePair<string, string>>();
            directBooleanTags = new List<KeyValuePair<string, string>>();
            timTags = new List<KeyValuePair<string, string>>();

            foreach (var kvp in boolBatch)
            {
                // Parse TIM addresses (TIM500, TIM501, etc.)
                if (kvp.Value.StartsWith("TIM"))
                {
                    timTags.Add(kvp);
                }
                else
                {
                    string[] addressParts = kvp.Value.Split('.');
                    if (addressParts.Length == 2 && int.TryParse(addressParts[1], out int bitIndex))
                    {
                        wordTags.Add(kvp); // Individual bit from a word
                    }
                    else
                    {
                        directBooleanTags.Add(kvp); // Direct boolean address
                    }
                }
            }
        }
        // Batch TIM timer flag reads
        if (timTags.Any())
        {
            await ProcessTIMTagsAsync(timTags, omronFinsUdp, result);
        }
        // Batch word reads for individual bits
        if (wordTags.Any())
        {
            await ProcessWordTagsAsync(wordTags, omronFinsUdp, reverse, result, task);
        }
        // Batch direct boolean reads
        if (directBooleanTags.Any())
        {
            await ProcessDirectBooleanTagsAsync(directBooleanTags, omronFinsUdp, reverse, result, task);
        }
        return result;
    }

    /// <summary>
    /// UDP copy of the timer read; the same sorting and run grouping apply.
    /// </summary>
    private async Task ProcessTIMTagsAsync(List<KeyValuePair<string, string>> timTags, OmronFinsUdp omronFinsUdp, Dictionary<string, bool> result)
    {
        if (timTags == null || timTags.Count == 0)
            return;

        // Parse TIM timer flags and sort by timer number
        var timersWithNumbers = timTags.Select(kvp => new
        {
            kvp.Key,
            kvp.Value,
            Number = int.Parse(kvp.Value.Substring(3))
        }).OrderBy(x => x.Number).ToList();

        // Group contiguous timer ranges (max 255 flags per read)
        var groups = new List<List<(string Key, int Number, ushort StartAddress)>>();
        var currentGroup = new List<(string Key, int Number, ushort StartAddress)>();

        foreach (var timer in timersWithNumbers)
        {
            if (currentGroup.Count == 0)
            {
                currentGroup.Add((timer.Key, timer.Number, (ushort)timer.Number));
            }
            else
            {
                var last = currentGroup.Last();
                // The run cap applies even while numbers stay consecutive: TIM0 through TIM299 are
                // read as TIM0 with 255 flags and TIM255 with 45.
                if (timer.Number == last.Number + 1 && currentGroup.Count < 255)
                {
                    currentGroup.Add((timer.Key, timer.Number, (ushort)timer.Number));
                }
                else
                {
                    groups.Add(currentGroup);
                    currentGroup = new List<(string Key, int Number, ushort StartAddress)>
                    {
                        (timer.Key, timer.Number, (ushort)timer.Number)
                    };
                }
            }
        }

        if (currentGroup.Count > 0)
        {
            groups.Add(currentGroup);
        }

        // Process each group with a single ReadBoolAsync call
        foreach (var group in groups)
        {
            if (group.Count == 0)
                continue;

            ushort startingAddress = group.First().StartAddress;
            ushort count = (ushort)group.Count;
            OperateResult<bool[]> readResult = await omronFinsUdp.ReadBoolAsync($"TIM{startingAddress}", count);
            if (readResult.IsSuccess)
            {
                for (int idx = 0; idx < group.Count; idx++)
                {
                    result[group[idx].Key] = readResult.Content[idx];
                }
            }
            else
            {
                if (readResult.ErrorCode == 10000)
                {
                    status.LogError($"Please enter the correct format of address ({startingAddress} with batch {count}).");
                }
                else
                {
                    status.LogError($"Failed to read from address {startingAddress} with batch {count}. " + readResult.Message);
                }
            }
        }
    }

    /// <summary>
    /// UDP copy of the word-bit read; the byte layout, the reverse swap and the false default for
    /// missing bits are the same.
    /// </summary>
    private async Task ProcessWordTagsAsync(List<KeyValuePair<string, string>> wordTags, OmronFinsUdp omronFinsUdp, bool reverse, Dictionary<string, bool> result, FinsConfigTask? task = null)
    {
        var readResult = task?.wordBoolRanges != null && task.wordHeaders != null
            ? await ExecuteReadPlanAsync(omronFinsUdp, task.wordHeaders, task.wordBoolRanges, task.wordHeaderIndex)
            : await ReadBatchAsync(omronFinsUdp,
            wordTags.Select(kvp => kvp.Value.Split('.')[0]).Distinct().ToArray()); // Remove the .bitIndex part
        if (readResult.IsSuccess)
        {
            var headers = task?.wordHeaders ?? wordTags.Select(kvp => kvp.Value.Split('.')[0]).Distinct().ToArray();
            var addressBitCache = new Dictionary<string, bool[]>();
            int pos = 0;
            foreach (var header in headers)
            {
                if (pos + 1 < readResult.Content.Length)
                {
                    var wordBytes = new byte[] { readResult.Content[pos], readResult.Content[pos + 1] };
                    if (reverse)
                    {
                        wordBytes = wordBytes.Reverse().ToArray();
                    }
                    var bits = omronFinsUdp.ByteTransform.TransBool(wordBytes, 0, 16); // 16 bits per word
                    addressBitCache[header] = bits;
                    pos += 2;
                }
            }
            // Extract the specific bits from cache
            foreach (var kvp in wordTags)
            {
                string[] addressParts = kvp.Value.Split('.');
                string baseAddress = addressParts[0];
                int bitIndex = int.Parse(addressParts[1]);
                if (addressBitCache.ContainsKey(baseAddress) && bitIndex < addressBitCache[baseAddress].Length)
                {
                    result[kvp.Key] = addressBitCache[baseAddress][bitIndex];
                }
                else
                {
                    result[kvp.Key] = false;
                }
            }
        }
        else
        {
            HandleReadError(readResult, "word addresses");
            foreach (var kvp in wordTags)
            {
                result.Remove(kvp.Key);
            }
        }
    }

    /// <summary>
    /// UDP copy of the direct boolean read, with the same grouping of tags by address and two bytes
    /// per unique address.
    /// </summary>
    private async Task ProcessDirectBooleanTagsAsync(List<KeyValuePair<string, string>> directBooleanTags, OmronFinsUdp omronFinsUdp, bool reverse, Dictionary<string, bool> result, FinsConfigTask? task = null)
    {
        if (!directBooleanTags.Any())
            return;
        // Optimize reads by grouping tags that refer to the same address
        var addressGroups = directBooleanTags.GroupBy(tag => tag.Value).ToDictionary(g => g.Key, g => g.ToList());
        // Get unique addresses to read
        string[] uniqueAddresses = addressGroups.Keys.ToArray();
        OperateResult<byte[]> readResult;
        if (task?.directBoolRanges != null && task.directUniqueAddresses != null)
        {
            uniqueAddresses = task.directUniqueAddresses;
            readResult = await ExecuteReadPlanAsync(omronFinsUdp, uniqueAddresses, task.directBoolRanges, task.directAddressIndex);
        }
        else
            readResult = await ReadBatchAsync(omronFinsUdp, uniqueAddresses);
        if (readResult.IsSuccess)
        {
            for (int i = 0; i < uniqueAddresses.Length; i++)
            {
                string address = uniqueAddresses[i];
                List<KeyValuePair<string, string>> tagsForAddress = addressGroups[address];
                bool boolValue = false;
                // Parse the data for this specific address
                int wordIndex = i * 2; // Each address takes up one word (2 bytes)
                if (wordIndex + 1 < readResult.Content.Length)
                {
                    var wordBytes = new byte[] { readResult.Content[wordIndex], readResult.Content[wordIndex + 1] };
                    if (reverse)
                        wordBytes = wordBytes.Reverse().ToArray();
                    boolValue = omronFinsUdp.ByteTransform.TransBool(wordBytes, 0);
                }
                // Assign the same value to all tags that reference this address
                foreach (var kvp in tagsForAddress)
                {
                    result[kvp.Key] = boolValue;
                }
            }
        }
        else
        {
            HandleReadError(readResult, "batch of direct boolean addresses (" + string.Join(", ", uniqueAddresses) + ")");
            foreach (var kvp in addressGroups)
            {
                foreach (var tag in kvp.Value)
                {
                    result.Remove(tag.Key);
                }
            }
        }
    }

    /// <summary>
    /// Shared failure logger for the boolean batch readers; error code 10000 gets the
    /// address-format message, any other code the library message, each followed by the given
    /// address text.
    /// </summary>
    private void HandleReadError(OperateResult<byte[]> readResult, string addressInfo)
    {
        if (readResult.ErrorCode == 10000)
        {
            status.LogError("Please enter the correct format of address: " + addressInfo);
        }
        else
        {
            status.LogError("Failed to read from " + addressInfo + ". " + readResult.Message);
        }
    }

    /// <summary>
    /// Prepares a task for batched reading: collects tags with a negative batch into per-type
    /// lists, splits the booleans into timer, word-bit and direct groups, and stores for each group
    /// the address list, an index and grouped ranges that ExecuteReadPlanAsync later runs.
    /// </summary>
    private void ProcessBatch(FinsConfigTask device)
    {
        // Tags are taken in dataVal order as (name, address) pairs, and that order later decides
        // which decoded value belongs to which tag.
        device.dataVal.ForEach(x =>
        {
            if (string.Compare(x.type.ToLower(), "bool", true) == 0 || string.Compare(x.type.ToLower(), "boolean", true) == 0)
            {
                if (x.batch < 0)
                {
                    device.boolBatch.Add(new KeyValuePair<string, string>(x.name, x.address));
                }
            }
            else if (string.Compare(x.type.ToLower(), "double", true) == 0 || string.Compare(x.type.ToLower(), "real64", true) == 0)
            {
                if (x.batch < 0)
                {
                    device.doubleBatch.Add(new KeyValuePair<string, string>(x.name, x.address));
                }
            }
            else if (string.Compare(x.type.ToLower(), "float", true) == 0 || string.Compare(x.type.ToLower(), "real32", true) == 0)
            {
                if (x.batch < 0)
                {
                    device.floatBatch.Add(new KeyValuePair<string, string>(x.name, x.address));
                }
            }
            else if (string.Compare(x.type.ToLower(), "int16", true) == 0 || string.Compare(x.type.ToLower(), "short", true) == 0)
            {
                if (x.batch < 0)
                {
                    device.int16Batch.Add(new KeyValuePair<string, string>(x.name, x.address));
                }
            }
            else if (string.Compare(x.type.ToLower(), "int32", true) == 0 || string.Compare(x.type.ToLower(), "int", true) == 0)
            {
                if (x.batch < 0)
                {
                    device.int32Batch.Add(new KeyValuePair<string, string>(x.name, x.address));
                }
            }
            else if (string.Compare(x.type.ToLower(), "int64", true) == 0 || string.Compare(x.type.ToLower(), "long", true) == 0)
            {
                if (x.batch < 0)
                {
                    device.int64Batch.Add(new KeyValuePair<string, string>(x.name, x.address));
                }
            }
            else if (string.Compare(x.type.ToLower(), "uint16", true) == 0 || string.Compare(x.type.ToLower(), "ushort", true) == 0)
            {
                if (x.batch < 0)
                {
                    device.uint16Batch.Add(new KeyValuePair<string, string>(x.name, x.address));
                }
            }
            else if (string.Compare(x.type.ToLower(), "uint32", true) == 0 || string.Compare(x.type.ToLower(), "uint", true) == 0)
            {
                if (x.batch < 0)
                {
                    device.uint32Batch.Add(new KeyValuePair<string, string>(x.name, x.address));
                }
            }
            else if (string.Compare(x.type.ToLower(), "uint64", true) == 0 || string.Compare(x.type.ToLower(), "ulong", true) == 0)
            {
                if (x.batch < 0)
                {
                    device.uint64Batch.Add(new KeyValuePair<string, string>(x.name, x.address));
                }
            }
        });

        // Parse word vs direct booleans for efficient processing
        device.wordTags = new List<KeyValuePair<string, string>>();
        device.directBooleanTags = new List<KeyValuePair<string, string>>();
        device.timTags = new List<KeyValuePair<string, string>>();

        // The boolean split applies the same rules ReadBooleanTagsAsync uses when it is called
        // without a task.
        foreach (var kvp in device.boolBatch)
        {
            // Parse TIM addresses (TIM500, TIM501, etc.)
            if (kvp.Value.StartsWith("TIM"))
            {
                device.timTags.Add(kvp);
            }
            else
            {
                string[] addressParts = kvp.Value.Split('.');
                if (addressParts.Length == 2 && int.TryParse(addressParts[1], out int bitIndex))
                {
                    device.wordTags.Add(kvp); // Individual bit from a word
                }
                else
                {
                    device.directBooleanTags.Add(kvp); // Direct boolean address
                }
            }
        }

        // Word-bit tags only need their base word; the distinct bases give the order that the
        // plan, the index and the decoding loop in ProcessWordTagsAsync all share.
        device.wordHeaders = device.wordTags.Select(kvp => kvp.Value.Split('.')[0]).Distinct().ToArray();
        device.wordHeaderIndex = BuildAddressIndex(device.wordHeaders);
        device.wordBoolRanges = GroupContiguousRanges(device.wordHeaders);
        // Direct boolean addresses are de-duplicated in first-seen order, matching the grouping
        // ProcessDirectBooleanTagsAsync does.
        device.directUniqueAddresses = device.directBooleanTags.Select(t => t.Value).Distinct().ToArray();
        device.directAddressIndex = BuildAddressIndex(device.directUniqueAddresses);
        // GroupContiguousRanges sorts only its own copy; the stored address arrays keep their
        // order, which is the layout of the buffer a plan returns.
        device.directBoolRanges = GroupContiguousRanges(device.directUniqueAddresses);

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
    /// Maps each address to its position; a duplicated address keeps its last position, which is
    /// harmless because ExecuteReadPlanAsync only tests membership.
    /// </summary>
    private Dictionary<string, int> BuildAddressIndex(string[] addresses)
    {
        var index = new Dictionary<string, int>();
        for (int i = 0; i < addresses.Length; i++)
        {
            index[addresses[i]] = i;
        }
        return index;
    }

    /// <summary>
    /// Builds the stored plan for one numeric type: the padded address list, its index and its
    /// ranges. ProcessBatch pads by 3 for the 8-byte types (double, int64, uint64), by 1 for the
    /// 4-byte ones and by 0 for the 16-bit ones.
    /// </summary>
    private (string[] padded, Dictionary<string, int> index, List<(string, ushort)> ranges) PrecomputeNumericPlan(List<KeyValuePair<string, string>> batch, int padCount)
    {
        // A null or empty batch gives empty but non-null parts, so ProcessReadAsync finds a stored
        // plan and its Any() checks keep empty types from being read.
        if (batch == null || !batch.Any())
            return (Array.Empty<string>(), new Dictionary<string, int>(), new List<(string, ushort)>());

        var raw = batch.Select(kvp => kvp.Value).ToArray();
        var padded = padCount > 0 ? PadAddress(raw, padCount) : raw;
        var index = BuildAddressIndex(padded);
        var ranges = GroupContiguousRanges(padded);
        return (padded, index, ranges);
    }

    /// <summary>
    /// Turns addresses into (start, word count) reads: parses letters-plus-digits, sorts by prefix
    /// then number, and extends a range while the prefix stays the same, the gap stays within
    /// gapTolerance and the span from the start stays under maxWordsPerGroup.
    /// </summary>
    private List<(string StartAddress, ushort WordCount)> GroupContiguousRanges(
    string[] addresses, int maxWordsPerGroup = 255, int gapTolerance = 255)
    {
        var ranges = new List<(string, ushort)>();
        if (addresses == null || addresses.Length == 0) return ranges;

        // The pattern is anchored, so forms such as "D100.3" or "D100A" do not match.
        var regex = new Regex(@"^([A-Za-z]+)(\d+)$");
        // Parse and sort by prefix then numeric address
        var parsed = new List<(string Prefix, int Num, string Original)>();
        foreach (var addr in addresses)
        {
            var m = regex.Match(addr);
            // Non-matching addresses each become a one-word range at the front of the result, read
            // by their literal text.
            if (m.Success)
                parsed.Add((m.Groups[1].Value, int.Parse(m.Groups[2].Value), addr));
            else
                ranges.Add((addr, 1)); // fallback for non-standard addresses
        }

        // Duplicate addresses sort next to each other and end up inside the same range.
        var sorted = parsed.OrderBy(x => x.Prefix).ThenBy(x => x.Num).ToList();

        for (int i = 0; i < sorted.Count; i++)
        {
            var (prefix, startNum, startAddr) = sorted[i];
            int endNum = startNum;

            // Extend while contiguous and within limits
            while (i + 1 < sorted.Count)
            {
                var next = sorted[i + 1];
                if (next.Prefix != prefix) break;
                // With both defaults at 255 this test never decides alone: a number more than 256
                // past endNum is also 255 or more past startNum, which the next test rejects
                // anyway.
                if (next.Num > endNum + 1 + gapTolerance) break; // beyond gap tolerance
                // Span cap: D0 and D254 share one range of 255 words, while D255 starts a new one.
                if (next.Num - startNum >= maxWordsPerGroup) break; // exceeds max batch
                i++;
                endNum = sorted[i].Num;
            }

            // D100, D105 and D400 give ("D100", 6) and ("D400", 1); the first range also reads the
            // unrequested words D101 through D104.
            int wordCount = endNum - startNum + 1;
            ranges.Add(($"{prefix}{startNum}", (ushort)wordCount));
        }

        return ranges;
    }

    /// <summary>
    /// Execute read plan: read contiguous ranges instead of individual addresses.
    /// FINS protocol allows up to 255 (0xFF) words per read command.
    /// </summary>
    private async Task<OperateResult<byte[]>> ExecuteReadPlanAsync(
        object device,
        string[] addresses,
        List<(string StartAddress, ushort WordCount)> ranges,
        Dictionary<string, int> addressIndex)
    {
        // Runs a stored plan: one ReadAsync per range, copying two bytes per requested address
        // into a buffer in the order of addresses. Any failed range fails the whole plan.
        var allBytes = new byte[addresses.Length * 2];

        foreach (var (startAddress, wordCount) in ranges)
        {
            // dynamic picks the OmronFinsNet or OmronFinsUdp ReadAsync at run time; an object
            // without a matching ReadAsync(string, ushort) raises a runtime binder exception,
            // which the callers' try blocks catch.
            dynamic dev = device; // runtime dispatch to correct ReadAsync overload
            var readResult = await dev.ReadAsync(startAddress, wordCount);
            // The dynamic result is cast to OperateResult so the library's CreateFailedResult can
            // copy its error code and message.
            if (!readResult.IsSuccess)
                return OperateResult.CreateFailedResult<byte[]>((OperateResult)readResult);

            // Extract data for each requested address within this range
            var regex = new Regex(@"^([A-Za-z]+)(\d+)$");
            // A range start that matches was built from prefix and number by
            // GroupContiguousRanges; one that does not is a single fallback address.
            var match = regex.Match(startAddress);
            if (match.Success)
            {
                string prefix = match.Groups[1].Value;
                int baseNum = int.Parse(match.Groups[2].Value);
                for (int w = 0; w < wordCount; w++)
                {
                    string wordAddr = $"{prefix}{baseNum + w}";
                    if (addressIndex.ContainsKey(wordAddr))
                    {
                        // Duplicate addresses all receive the word, since each slot is found by
                        // scanning the whole list.
                        for (int k = 0; k < addresses.Length; k++)
                            if (addresses[k] == wordAddr)
                                Array.Copy(readResult.Content, w * 2, allBytes, k * 2, 2);
                    }
                }
            }
            else
            {
                // Exact address match, single word fallback
                if (addressIndex.ContainsKey(startAddress))
                {
                    // The fallback range is one word, so at most two bytes are copied into each
                    // matching slot.
                    for (int k = 0; k < addresses.Length; k++)
                        if (addresses[k] == startAddress)
                            Array.Copy(readResult.Content, 0, allBytes, k * 2, Math.Min(readResult.Content.Length, 2));
                }
            }
        }

        // The buffer is always addresses.Length * 2 bytes long, however many ranges were read.
        return OperateResult.CreateSuccessResult(allBytes);
    }

    /// <summary>
    /// Expands each address to itself plus the next count word addresses, so multi-word values are
    /// fully covered; "D100" with count 3 gives D100, D101, D102 and D103.
    /// </summary>
    private string[] PadAddress(string[] addresses, int count)
    {
        List<string> paddedAddresses = new();
        // Unanchored: leading non-digits become the prefix and the first digit run the number, so
        // "D100.5" pads from D100, and an address with no digit at all yields nothing and is
        // dropped.
        Regex regex = new(@"([^\d]*)(\d+)");
        foreach (string address in addresses)
        {
            Match match = regex.Match(address);
            if (match.Success)
            {
                string prefix = match.Groups[1].Value;
                int number = int.Parse(match.Groups[2].Value);
                // The loop runs up to count inclusive, giving count+1 entries per address.
                for (int i = 0; i <= count; i++)
                {
                    paddedAddresses.Add(prefix + (number + i).ToString());
                }
            }
        }
        return paddedAddresses.ToArray();
    }

    /// <summary>
    /// Writes values from name2value to the matching tags through IOmronFins, which both the TCP
    /// and UDP clients are passed as. Numeric values are divided by the tag's scale before writing,
    /// the inverse of the multiply on the read side; each tag's errors are logged without stopping
    /// the others.
    /// </summary>
    private void ProcessWrite(IOmronFins omronFinsNet, FinsConfigTask device, Dictionary<string, object> name2value, CancellationToken token)
    {
        // ToList snapshots the matching tags first; names in the map with no tag in dataVal are
        // ignored.
        foreach (FinsConfigData n in device.dataVal.Where(x => name2value.ContainsKey(x.name)).ToList())
        {
            // Cancellation is checked before each tag, so a write already sent completes and the
            // remaining tags are skipped.
            if (token.IsCancellationRequested)
                return;
            if (name2value.TryGetValue(n.name, out object? value))
            {
                if (string.Compare(n.type.ToLower(), "bool", true) == 0 || string.Compare(n.type.ToLower(), "boolean", true) == 0)
                {
                    try
                    {
                        // Booleans are written as given, with no scaling.
                        OperateResult writeResult = omronFinsNet.Write(n.address, Convert.ToBoolean(value));
                        if (!writeResult.IsSuccess)
                        {
                            status.LogError("Failed to write address " + n.address + "." + writeResult.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, "Failed to write address " + n.address);
                    }
                }
                else if (string.Compare(n.type.ToLower(), "double", true) == 0 || string.Compare(n.type.ToLower(), "real64", true) == 0)
                {
                    try
                    {
                        double writedValue = (double)Convert.ToDouble(value);
                        // 25.0 with scale 0.1 writes 250.0; a scale of 0 writes 0 instead of
                        // dividing.
                        double scale = n.scale != 0.0 ? (double)(writedValue / n.scale) : (double)0.0;
                        OperateResult writeResult = omronFinsNet.Write(n.address, scale);
                        if (!writeResult.IsSuccess)
                        {
                            status.LogError("Failed to write address " + n.address + "." + writeResult.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, "Failed to write address " + n.address);
                    }
                }
                else if (string.Compare(n.type.ToLower(), "float", true) == 0 || string.Compare(n.type.ToLower(), "real32", true) == 0)
                {
                    try
                    {
                        float writedValue = (float)Convert.ToSingle(value);
                        float scale = n.scale != 0.0 ? (float)(writedValue / n.scale) : (float)0.0;
                        OperateResult writeResult = omronFinsNet.Write(n.address, scale);
                        if (!writeResult.IsSuccess)
                        {
                            status.LogError("Failed to write address " + n.address + "." + writeResult.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, "Failed to write address " + n.address);
                    }
                }
                else if (string.Compare(n.type.ToLower(), "int16", true) == 0 || string.Compare(n.type.ToLower(), "short", true) == 0)
                {
                    try
                    {
                        short writedValue = Convert.ToInt16(value);
                        // The division happens in double and is then cast, so the fraction is cut
                        // off: 7 with scale 2 writes 3. Convert.ToInt16 throws for values outside
                        // the short range, and the catch below logs it.
                        short scale = n.scale != 0.0 ? (short)(writedValue / n.scale) : (short)0.0;
                        OperateResult writeResult = omronFinsNet.Write(n.address, scale);
                        if (!writeResult.IsSuccess)
                        {
                            status.LogError("Failed to write address " + n.address + "." + writeResult.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, "Failed to write address " + n.address);
                    }
                }
                else if (string.Compare(n.type.ToLower(), "int32", true) == 0 || string.Compare(n.type.ToLower(), "int", true) == 0)
                {
                    try
                    {
                        int writedValue = Convert.ToInt32(value);
                        int scale = n.scale != 0.0 ? (int)(writedValue / n.scale) : (int)0.0;
                        OperateResult writeResult = omronFinsNet.Write(n.address, scale);
                        if (!writeResult.IsSuccess)
                        {
                            status.LogError("Failed to write address " + n.address + "." + writeResult.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, "Failed to write address " + n.address);
                    }
                }
                else if (string.Compare(n.type.ToLower(), "int64", true) == 0 || string.Compare(n.type.ToLower(), "long", true) == 0)
                {
                    try
                    {
                        long writedValue = Convert.ToInt64(value);
                        long scale = n.scale != 0.0 ? (long)(writedValue / n.scale) : (long)0.0;
                        OperateResult writeResult = omronFinsNet.Write(n.address, scale);
                        if (!writeResult.IsSuccess)
                        {
                            status.LogError("Failed to write address " + n.address + "." + writeResult.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, "Failed to write address " + n.address);
                    }
                }
                else if (string.Compare(n.type.ToLower(), "uint16", true) == 0 || string.Compare(n.type.ToLower(), "ushort", true) == 0)
                {
                    try
                    {
                        ushort writedValue = Convert.ToUInt16(value);
                        ushort scale = n.scale != 0.0 ? (ushort)(writedValue / n.scale) : (ushort)0.0;
                        OperateResult writeResult = omronFinsNet.Write(n.address, scale);
                        if (!writeResult.IsSuccess)
                        {
                            status.LogError("Failed to write address " + n.address + "." + writeResult.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, "Failed to write address " + n.address);
                    }
                }
                else if (string.Compare(n.type.ToLower(), "uint32", true) == 0 || string.Compare(n.type.ToLower(), "uint", true) == 0)
                {
                    try
                    {
                        uint writedValue = Convert.ToUInt32(value);
                        // Convert.ToUInt32 throws for negative or too-large input, which the catch
                        // logs as a failed write for this address.
                        uint scale = n.scale != 0.0 ? (uint)(writedValue / n.scale) : (uint)0.0;
                        OperateResult writeResult = omronFinsNet.Write(n.address, scale);
                        if (!writeResult.IsSuccess)
                        {
                            status.LogError("Failed to write address " + n.address + "." + writeResult.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, "Failed to write address " + n.address);
                    }
                }
                else if (string.Compare(n.type.ToLower(), "uint64", true) == 0 || string.Compare(n.type.ToLower(), "ulong", true) == 0)
                {
                    try
                    {
                        ulong writedValue = Convert.ToUInt64(value);
                        ulong scale = n.scale != 0.0 ? (ulong)(writedValue / n.scale) : (ulong)0.0;
                        OperateResult writeResult = omronFinsNet.Write(n.address, scale);
                        if (!writeResult.IsSuccess)
                        {
                            status.LogError("Failed to write address " + n.address + "." + writeResult.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, "Failed to write address " + n.address);
                    }
                }
                else
                {
                    // Unknown types are only logged; nothing is written for the tag.
                    status.LogError($"Failed to write from the tag name({n.name}) of {n.address} with the type of ({n.type}).");
                }
            }
        }
    }
}
