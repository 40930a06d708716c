/*
 * Connects to Beckhoff PLCs over ADS with one HslCommunication client per configured task, then
 * polls each task's tags and writes values back to them. StartTask opens a client, stores it under
 * the task id and hands it to IOBuilder. IOBuilder wires ProcessReadResult as the trigger callback
 * and ProcessWrite as the write callback, and both use that same client. Reads pick a typed method
 * from each tag's type string, multiply numeric values by the tag's scale and pass the result to
 * SetTag; writes divide by the scale before sending. A per-task circuit breaker, kept in the
 * task's circuitOpen, consecutiveFailures and circuitOpenedAt fields, suspends polling after
 * repeated fully failed cycles, and StopDevices closes every stored client.
 */
using TORDEVAN;
using HslCommunication;
using HslCommunication.BasicFramework;
using HslCommunication.Core.Device;
using HslCommunication.LogNet;
using HslCommunication.Profinet.Beckhoff;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text;

namespace obbeto
{
    /// <summary>
    /// Loading our IOT application
    /// </summary>
    public class BeckhoffAds : DXDriver<AdsConfig, AdsConfigTask, AdsConfigJson, AdsConfigTaskJson>
    {
        /// <summary>
        /// Number of consecutive polling cycles with no successful tag read before the breaker
        /// opens. With 3, cycles one and two only count up and the third opens it.
        /// </summary>
        private const int CIRCUIT_BREAKER_THRESHOLD = 3;
        /// <summary>
        /// How long polling stays suspended once the breaker is open, in milliseconds. 30000 gives
        /// the 30 s shown in the warning, since the message divides it by 1000.
        /// </summary>
        private const int CIRCUIT_BREAKER_RECOVERY_MS = 30000;

        protected override ModuleType DEFAULT_MODULETYPE => ModuleType.BeckhoffADS;
        protected override string DEFAULT_ADDINNAME => "Beckoff Ads";

        /// <summary>
        /// Generating default CSV
        /// </summary>
        protected override string CSV_DEFAULT_CONTENT => "disable,name,description,address,type,length,default,scale\n";

        /// <summary>
        /// Connected clients keyed by task id. StartTask fills it only after a successful connect,
        /// and StopDevices walks it to close them. TryAdd keeps the first client stored for an id,
        /// so a later task with the same id does not replace it.
        /// </summary>
        ConcurrentDictionary<string, BeckhoffAdsNet> beckhoffAdsNetList = new ConcurrentDictionary<string, BeckhoffAdsNet>();

        /// <summary>
        /// Initializing our dependencies
        /// </summary>
        /// <param name="_cmdline">Command-Line Options</param>
        /// <param name="_logger">Logger</param>
        /// <param name="_appLifetime">Application Lifetime</param>
        public BeckhoffAds(TORDEVAN.CommandLineOption _cmdline, ILogger<BeckhoffAds> _logger, IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime) { }

        /// <summary>
        /// Initialize the license
        /// </summary>
        protected override void InitializeLicense()
        {
            // Initialize the authorization code
            if (!Authorization.SetAuthorizationCode("YOUR-AUTHORIZATION-CODE"))
            {
                // Failure is only logged here; the method returns normally.
                status.LogError("Authorization failed! The current program only run for 8 hours every time it is started");
            }
        }

        /// <summary>
        /// Wires one connected client to one task. The trigger callback polls every tag of the task
        /// and the write callback pushes incoming name/value pairs, so both directions share the
        /// same connection and the breaker state held on the task.
        /// </summary>
        protected override void IOBuilder(object client, AdsConfigTask task, CancellationToken token)
        {
            // The base class passes the client as object; anything other than a BeckhoffAdsNet
            // throws InvalidCastException here, before any callback is registered.
            BeckhoffAdsNet beckhoffAdsNet = (BeckhoffAdsNet)client;

            // The breaker check inside ProcessReadResult decides whether a triggered cycle
            // actually talks to the PLC.
            TriggerTask(task, token, () =>
            {
                ProcessReadResult(beckhoffAdsNet, task);
            });


            // Each call delivers a map from tag name to new value; names not configured on this
            // task are ignored by ProcessWrite.
            WriteProcess(task, token, name2value =>
            {
                ProcessWrite(beckhoffAdsNet, task, name2value, token);
            });
        }

        /// <summary>
        /// Processing our Devices
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        protected override bool StartTask(AdsConfigTask x, CancellationToken token)
        {
            // The task proceeds only when ReadServerSetting parses the url into a host and port,
            // the host string is non-empty and the port is at most 65535. Any other case logs an
            // invalid address and returns false.
            if (Common.ReadServerSetting(x.url, out string ipaddress, out int port, 851) && ipaddress.Any() && port <= 65535)
            {
                try
                {
                    BeckhoffAdsNet beckoff = new BeckhoffAdsNet(ipaddress, port);
                    beckoff.Port = port;
                    // Convert.ToInt32 turns the configured timeout into the connect timeout. A
                    // value that cannot convert throws, is caught below and leads to false.
                    beckoff.ConnectTimeOut = Convert.ToInt32(x.timeout);
                    // Only a successful connect gets stored and wired. A failed target logs a
                    // warning with the library message and nothing is registered for it.
                    OperateResult connect = beckoff.ConnectServer();

                    if (connect.IsSuccess)
                    {

                        status.LogSuccess($"Successfully loaded Ads IP at {x.url}.");
                        // Stored before IOBuilder runs so that StopDevices can reach this client;
                        // TryAdd leaves an existing entry with the same task id in place.
                        beckhoffAdsNetList.TryAdd(x.id, beckoff);
                        IOBuilder(beckoff, x, token);
                        return true;
                    }
                    else
                    {
                        status.LogWarning($"Failed loading Ads at {x.url}." + connect.Message);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from building the client, converting the timeout, connecting
                    // or wiring callbacks ends here, and the method falls through to return false.
                    status.LogException(ex, $"Please use a valid slot number.\nA valid slot number of {x.id} needs to be non-negative integer.");
                }
            }
            else
            {
                status.LogWarning($"Failed to load Ads. Invalid address {x.url}.");
            }
            // Reached for invalid addresses, failed connects and exceptions alike; only the
            // successful connect path returns true.
            return false;
        }

        /// <summary>
        /// Closing all client connections
        /// </summary>
        protected override void StopDevices()
        {
            status.LogInformation("Stopping Ads...");
            if (beckhoffAdsNetList.Any())
            {
                foreach (var item in beckhoffAdsNetList)
                {
                    // Closes each stored client in turn; the entries stay in the dictionary after
                    // closing.
                    item.Value.ConnectClose();
                }
            }
        }

        /// <summary>
        /// Keeps the breaker state on the task itself. A cycle with any success resets the failure
        /// count and closes an open breaker, while a failed cycle increments the count. Trace with
        /// threshold 3: failures one and two only count, and failure three opens the breaker and
        /// records the time. After the 30 s pause, a failing recovery attempt makes the count 4 and
        /// restarts the pause.
        /// </summary>
        private void UpdateCircuitBreaker(AdsConfigTask device, bool hadSuccess)
        {
            if (hadSuccess)
            {
                // Only a breaker that was open logs recovery; a success on a healthy task just
                // clears the counter.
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
                // The !circuitOpen test makes the opening warning fire once, on the cycle that
                // first reaches the threshold; later failures go to the branch below.
                if (device.consecutiveFailures >= CIRCUIT_BREAKER_THRESHOLD && !device.circuitOpen)
                {
                    device.circuitOpen = true;
                    device.circuitOpenedAt = DateTime.Now;
                    status.LogWarning($"Target {device.url} unreachable after {CIRCUIT_BREAKER_THRESHOLD} cycles. Polling suspended for {CIRCUIT_BREAKER_RECOVERY_MS / 1000}s.");
                }
                else if (device.circuitOpen)
                {
                    // A failed recovery attempt restarts the pause from now, so an unreachable
                    // target is retried roughly once every 30 s.
                    device.circuitOpenedAt = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Polls every tag of the task once, in list order, and reports each result through SetTag.
        /// Tag types match case-insensitively against pairs of names such as bool/boolean or
        /// float/real32, so "REAL32" takes the float branch. Numeric reads are multiplied by the
        /// tag's scale and cast back to the read type; booleans and strings are not scaled. One
        /// readable tag is enough to count the whole cycle as a success for the breaker.
        /// </summary>
        protected void ProcessReadResult(BeckhoffAdsNet beckhoffAdsNet, AdsConfigTask task)
        {
            // Circuit breaker: skip polling if target is known-dead
            if (task.circuitOpen)
            {
                // While less than 30000 ms have passed since the breaker opened, the whole cycle
                // is skipped, with no reads, no SetTag calls and no breaker update. After that the
                // cycle runs as a recovery attempt.
                if ((DateTime.Now - task.circuitOpenedAt).TotalMilliseconds < CIRCUIT_BREAKER_RECOVERY_MS)
                    return;
                status.LogInformation($"Circuit breaker recovery attempt for {task.url}...");
            }

            // Set by any tag that produced data. A task with an empty tag list leaves it false, so
            // that cycle counts as a failure.
            bool hadSuccess = false;
            task.dataVal.ForEach(x =>
            {
                TagData? tagData = null;

                // The type must be set: ToLower runs outside any try, so a null type throws out of
                // the ForEach and the rest of the cycle, including the breaker update, does not
                // run.
                if (string.Compare(x.type.ToLower(), "bool", true) == 0 || string.Compare(x.type.ToLower(), "boolean", true) == 0)
                {
                    try
                    {
                        // Each branch follows the same pattern. It reads with the typed method
                        // and, on success, builds a TagData stamped with the local time. Error
                        // code 10000 gets an address-format message, and any other failure logs
                        // the library message. Exceptions are logged and leave tagData null.
                        OperateResult<bool> read = beckhoffAdsNet.ReadBool(x.address);
                        if (read.IsSuccess)
                        {
                            // Boolean values are passed on unscaled.
                            tagData = new TagData(x.name, DateTime.Now, read.Content);
                        }
                        else if (read.ErrorCode == 10000)
                        {
                            status.LogError("Please enter the correct format of address (" + x.address + ").");
                        }
                        else
                        {
                            status.LogError("Failed to read from address " + x.address + ". " + read.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, $"Failed to read from address {x.address}.");
                    }
                }
                else if (string.Compare(x.type.ToLower(), "byte", true) == 0 || string.Compare(x.type.ToLower(), "int8", true) == 0)
                {
                    try
                    {
                        OperateResult<byte> read = beckhoffAdsNet.ReadByte(x.address);
                        if (read.IsSuccess)
                        {
                            // The scaled value is cast back to byte; with scale 2 a raw 50 becomes
                            // 100.
                            tagData = new TagData(x.name, DateTime.Now, (byte)(x.scale * read.Content));
                        }
                        else if (read.ErrorCode == 10000)
                        {
                            status.LogError("Please enter the correct format of address (" + x.address + ").");
                        }
                        else
                        {
                            status.LogError("Failed to read from address " + x.address + ". " + read.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type.ToLower(), "double", true) == 0 || string.Compare(x.type.ToLower(), "real64", true) == 0)
                {
                    try
                    {
                        OperateResult<double> read = beckhoffAdsNet.ReadDouble(x.address);
                        if (read.IsSuccess)
                        {
                            // Example: a raw 1.5 with scale 2 is reported as 3.0.
                            tagData = new TagData(x.name, DateTime.Now, (double)(x.scale * read.Content));
                        }
                        else if (read.ErrorCode == 10000)
                        {
                            status.LogError("Please enter the correct format of address (" + x.address + ").");
                        }
                        else
                        {
                            status.LogError("Failed to read from address " + x.address + ". " + read.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, $"Failed to read from address {x.address}.");
                    }
                }
                else if (string.Compare(x.type.ToLower(), "float", true) == 0 || string.Compare(x.type.ToLower(), "real32", true) == 0)
                {
                    try
                    {
                        OperateResult<float> read = beckhoffAdsNet.ReadFloat(x.address);
                        if (read.IsSuccess)
                        {
                            tagData = new TagData(x.name, DateTime.Now, (float)(x.scale * read.Content));
                        }
                        else if (read.ErrorCode == 10000)
                        {
                            status.LogError("Please enter the correct format of address (" + x.address + ").");
                        }
                        else
                        {
                            status.LogError("Failed to read from address " + x.address + ". " + read.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, $"Failed to read from address {x.address}.");
                    }
                }
                else if (string.Compare(x.type.ToLower(), "int16", true) == 0 || string.Compare(x.type.ToLower(), "short", true) == 0)
                {
                    try
                    {
                        OperateResult<short> read = beckhoffAdsNet.ReadInt16(x.address);
                        if (read.IsSuccess)
                        {
                            // The product is cast to short before SetTag; with scale 2 a raw 120
                            // is reported as 240.
                            tagData = new TagData(x.name, DateTime.Now, (short)(x.scale * read.Content));
                        }
                        else if (read.ErrorCode == 10000)
                        {
                            status.LogError("Please enter the correct format of address (" + x.address + ").");
                        }
                        else
                        {
                            status.LogError("Failed to read from address " + x.address + ". " + read.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, $"Failed to read from address {x.address}");
                    }
                }
                else if (string.Compare(x.type.ToLower(), "int32", true) == 0 || string.Compare(x.type.ToLower(), "int", true) == 0)
                {
                    try
                    {
                        OperateResult<int> read = beckhoffAdsNet.ReadInt32(x.address);
                        if (read.IsSuccess)
                        {
                            // Int32 reads follow the same rule: a raw 7 with scale 3 gives 21.
                            tagData = new TagData(x.name, DateTime.Now, (int)(x.scale * read.Content));
                        }
                        else if (read.ErrorCode == 10000)
                        {
                            status.LogError("Please enter the correct format of address (" + x.address + ").");
                        }
                        else
                        {
                            status.LogError("Failed to read from address " + x.address + ". " + read.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, $"Failed to read from address {x.address}");
                    }
                }
                else if (string.Compare(x.type.ToLower(), "int64", true) == 0 || string.Compare(x.type.ToLower(), "long", true) == 0)
                {
                    try
                    {
                        OperateResult<long> read = beckhoffAdsNet.ReadInt64(x.address);
                        if (read.IsSuccess)
                        {
                            tagData = new TagData(x.name, DateTime.Now, (long)(x.scale * read.Content));
                        }
                        else if (read.ErrorCode == 10000)
                        {
                            status.LogError("Please enter the correct format of address (" + x.address + ").");
                        }
                        else
                        {
                            status.LogError("Failed to read from address " + x.address + ". " + read.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, $"Failed to read from address {x.address}");
                    }
                }
                else if (string.Compare(x.type.ToLower(), "uint16", true) == 0 || string.Compare(x.type.ToLower(), "ushort", true) == 0)
                {
                    try
                    {
                        OperateResult<ushort> read = beckhoffAdsNet.ReadUInt16(x.address);
                        if (read.IsSuccess)
                        {
                            tagData = new TagData(x.name, DateTime.Now, (ushort)(x.scale * read.Content));
                        }
                        else if (read.ErrorCode == 10000)
                        {
                            status.LogError("Please enter the correct format of address (" + x.address + ").");
                        }
                        else
                        {
                            status.LogError("Failed to read from address " + x.address + ". " + read.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, $"Failed to read from address {x.address}");
                    }
                }
                else if (string.Compare(x.type.ToLower(), "uint32", true) == 0 || string.Compare(x.type.ToLower(), "uint", true) == 0)
                {
                    try
                    {
                        OperateResult<uint> read = beckhoffAdsNet.ReadUInt32(x.address);
                        if (read.IsSuccess)
                        {
                            // Unsigned reads use the same multiply-then-cast rule as the signed
                            // ones.
                            tagData = new TagData(x.name, DateTime.Now, (uint)(x.scale * read.Content));
                        }
                        else if (read.ErrorCode == 10000)
                        {
                            status.LogError("Please enter the correct format of address (" + x.address + ").");
                        }
                        else
                        {
                            status.LogError("Failed to read from address " + x.address + ". " + read.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, $"Failed to read form address {x.address}");
                    }
                }
                else if (string.Compare(x.type.ToLower(), "uint64", true) == 0 || string.Compare(x.type.ToLower(), "ulong", true) == 0)
                {
                    try
                    {
                        OperateResult<ulong> read = beckhoffAdsNet.ReadUInt64(x.address);
                        if (read.IsSuccess)
                        {
                            tagData = new TagData(x.name, DateTime.Now, (ulong)(x.scale * read.Content));
                        }
                        else if (read.ErrorCode == 10000)
                        {
                            status.LogError("Please enter the correct format of address (" + x.address + ").");
                        }
                        else
                        {
                            status.LogError("Failed to read from address " + x.address + ". " + read.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type.ToLower(), "string", true) == 0 || string.Compare(x.type.ToLower(), "str", true) == 0)
                {
                    try
                    {
                        // Length is converted to UInt16 before the read, so the configured length
                        // must lie in 0..65535. The text is decoded as UTF-8.
                        OperateResult<string> read = beckhoffAdsNet.ReadString(x.address, Convert.ToUInt16(x.length), Encoding.UTF8);
                        if (read.IsSuccess)
                        {
                            object value = new object();
                            // NUL padding is stripped anywhere in the text: "AB" followed by two
                            // NUL characters is reported as "AB".
                            if (read.Content.ToString().Contains("\0"))
                            {
                                value = read.Content.ToString().Replace("\0", "");
                            }
                            else
                            {
                                value = read.Content;
                            }

                            tagData = new TagData(x.name, DateTime.Now, value);
                        }
                        else if (read.ErrorCode == 10000)
                        {
                            status.LogError("Please enter the correct format of address (" + x.address + ").");
                        }
                        else
                        {
                            status.LogError("Failed to read from address " + x.address + ". " + read.Message);
                        }
                    }
                    catch (OverflowException ex) when (x.length < 0)
                    {
                        // Only a negative length reaches this handler. A length above 65535 also
                        // overflows but fails the filter, so the general catch below logs it.
                        status.LogException(ex, $"Please use a valid data length.\nA valid data length of ({x.name}) needs to be non-negative integer.");
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else
                {
                    // An unrecognised type logs an error and leaves tagData null, so SetTag still
                    // receives null for that tag.
                    status.LogError($"Failed to read from the tag name({x.name}) of {x.address} with the type of ({x.type}).");
                }

                if (tagData != null)
                {
                    hadSuccess = true;
                }

                // Called for every tag, including those whose read failed, with tagData null in
                // that case.
                SetTag(tagData, null, task.uniqueTaskId);
            });

            // The breaker sees one result per cycle: success if at least one tag was read, and
            // failure only when none was.
            UpdateCircuitBreaker(task, hadSuccess);
        }

        /// <summary>
        /// Writes each incoming value to the tags of this task whose name is a key in name2value,
        /// in the order of the task's tag list. Numeric values are converted to the tag's type,
        /// divided by the scale and cast back, and a zero scale writes 0. Booleans and strings are
        /// written unscaled. Failures are logged per tag and the loop moves on, so one bad value
        /// does not stop the others.
        /// </summary>
        private void ProcessWrite(BeckhoffAdsNet beckhoffAdsNet, AdsConfigTask device, Dictionary<string, object?> name2value, CancellationToken token)
        {
            // 1) Match the manual tags and values
            List<AdsConfigData> matchedList = device.dataVal.Where(x => name2value.ContainsKey(x.name)).ToList();

            // 2) Process the value
            foreach (var matched in matchedList)
            {
                // Cancellation is checked before each tag; tags after that point are left
                // unwritten.
                if (token.IsCancellationRequested) return;

                // 2.1) Make sure the key exists
                if (name2value.TryGetValue(matched.name, out var value))
                {
                    // Types outside these pairs match no branch and are skipped without a log
                    // entry.
                    if (string.Compare(matched.type.ToLower(), "bool", true) == 0 || string.Compare(matched.type.ToLower(), "boolean", true) == 0)
                    {
                        try
                        {
                            // Convert.ToBoolean accepts bools, numbers and "true"/"false" strings.
                            // Other input throws and is logged by the catch.
                            var writing = beckhoffAdsNet.Write(matched.address, Convert.ToBoolean(value));
                            if (!writing.IsSuccess)
                            {
                                status.LogError("Failed to write address " + matched.address + "." + writing.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, "Failed to write address " + matched.address);
                        }
                    }
                    else if (string.Compare(matched.type.ToLower(), "byte", true) == 0 || string.Compare(matched.type.ToLower(), "int8", true) == 0)
                    {
                        try
                        {
                            // Conversion happens before scaling, so the incoming value must
                            // already fit a byte: 300 throws OverflowException and is logged.
                            byte scaling = Convert.ToByte(value);
                            // Division undoes the read-side multiply: with scale 2 an incoming 100
                            // is written as 50. A scale of 0 writes 0 instead of dividing.
                            byte writingvalue = (byte)(matched.scale != 0 ? (scaling / matched.scale) : 0);
                            var writing = beckhoffAdsNet.Write(matched.address, writingvalue);
                            if (!writing.IsSuccess)
                            {
                                status.LogError("Failed to write address " + matched.address + "." + writing.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, "Failed to write address " + matched.address);
                        }
                    }
                    else if (string.Compare(matched.type.ToLower(), "double", true) == 0 || string.Compare(matched.type.ToLower(), "real64", true) == 0)
                    {
                        try
                        {
                            double scaling = Convert.ToDouble(value);
                            // Example: a value of 3.0 with scale 2 is written as 1.5.
                            double writingvalue = (double)(matched.scale != 0 ? (scaling / matched.scale) : 0);
                            var writing = beckhoffAdsNet.Write(matched.address, writingvalue);
                            if (!writing.IsSuccess)
                            {
                                status.LogError("Failed to write address " + matched.address + "." + writing.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, "Failed to write address " + matched.address);
                        }
                    }
                    else if (string.Compare(matched.type.ToLower(), "float", true) == 0 || string.Compare(matched.type.ToLower(), "real32", true) == 0)
                    {
                        try
                        {
                            float scaling = Convert.ToSingle(value);
                            float writingvalue = (float)(matched.scale != 0 ? (scaling / matched.scale) : 0);
                            var writing = beckhoffAdsNet.Write(matched.address, writingvalue);
                            if (!writing.IsSuccess)
                            {
                                status.LogError("Failed to write address " + matched.address + "." + writing.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, "Failed to write address " + matched.address);
                        }
                    }
                    else if (string.Compare(matched.type.ToLower(), "int16", true) == 0 || string.Compare(matched.type.ToLower(), "short", true) == 0)
                    {
                        try
                        {
                            short scaling = Convert.ToInt16(value);
                            // With scale 2 an incoming 240 is written as 120, the inverse of
                            // reading a raw 120.
                            short writingvalue = (short)(matched.scale != 0 ? (scaling / matched.scale) : 0);
                            var writing = beckhoffAdsNet.Write(matched.address, writingvalue);
                            if (!writing.IsSuccess)
                            {
                                status.LogError("Failed to write address " + matched.address + "." + writing.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, "Failed to write address " + matched.address);
                        }
                    }
                    else if (string.Compare(matched.type.ToLower(), "int32", true) == 0 || string.Compare(matched.type.ToLower(), "int", true) == 0)
                    {
                        try
                        {
                            int scaling = Convert.ToInt32(value);
                            // A value that cannot become an int, such as "abc", throws here, and
                            // the catch logs it before the next tag.
                            int writingvalue = (int)(matched.scale != 0 ? (scaling / matched.scale) : 0);
                            var writing = beckhoffAdsNet.Write(matched.address, writingvalue);
                            if (!writing.IsSuccess)
                            {
                                status.LogError("Failed to write address " + matched.address + "." + writing.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, "Failed to write address " + matched.address);
                        }
                    }
                    else if (string.Compare(matched.type.ToLower(), "int64", true) == 0 || string.Compare(matched.type.ToLower(), "long", true) == 0)
                    {
                        try
                        {
                            long scaling = Convert.ToInt64(value);
                            long writingvalue = (long)(matched.scale != 0 ? (scaling / matched.scale) : 0);
                            var writing = beckhoffAdsNet.Write(matched.address, writingvalue);
                            if (!writing.IsSuccess)
                            {
                                status.LogError("Failed to write address " + matched.address + "." + writing.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, "Failed to write address " + matched.address);
                        }
                    }
                    else if (string.Compare(matched.type.ToLower(), "uint16", true) == 0 || string.Compare(matched.type.ToLower(), "ushort", true) == 0)
                    {
                        try
                        {
                            ushort scaling = Convert.ToUInt16(value);
                            ushort writingvalue = (ushort)(matched.scale != 0 ? (scaling / matched.scale) : 0);
                            var writing = beckhoffAdsNet.Write(matched.address, writingvalue);
                            if (!writing.IsSuccess)
                            {
                                status.LogError("Failed to write address " + matched.address + "." + writing.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, "Failed to write address " + matched.address);
                        }
                    }
                    else if (string.Compare(matched.type.ToLower(), "uint32", true) == 0 || string.Compare(matched.type.ToLower(), "uint", true) == 0)
                    {
                        try
                        {
                            uint scaling = Convert.ToUInt32(value);
                            uint writingvalue = (uint)(matched.scale != 0 ? (scaling / matched.scale) : 0);
                            var writing = beckhoffAdsNet.Write(matched.address, writingvalue);
                            if (!writing.IsSuccess)
                            {
                                status.LogError("Failed to write address " + matched.address + "." + writing.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, "Failed to write address " + matched.address);
                        }
                    }
                    else if (string.Compare(matched.type.ToLower(), "uint64", true) == 0 || string.Compare(matched.type.ToLower(), "ulong", true) == 0)
                    {
                        try
                        {
                            ulong scaling = Convert.ToUInt64(value);
                            ulong writingvalue = (ulong)(matched.scale != 0 ? (scaling / matched.scale) : 0);
                            var writing = beckhoffAdsNet.Write(matched.address, writingvalue);
                            if (!writing.IsSuccess)
                            {
                                status.LogError("Failed to write address " + matched.address + "." + writing.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, "Failed to write address " + matched.address);
                        }
                    }
                    else if (string.Compare(matched.type.ToLower(), "string", true) == 0 || string.Compare(matched.type.ToLower(), "str", true) == 0)
                    {
                        try
                        {
                            // The text is written as UTF-8, with the tag's configured length
                            // passed to the library alongside it.
                            var writing = beckhoffAdsNet.Write(matched.address, Convert.ToString(value), matched.length, Encoding.UTF8);
                            if (!writing.IsSuccess)
                            {
                                status.LogError("Failed to write address " + matched.address + "." + writing.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, "Failed to write address " + matched.address);
                        }
                    }
                }
            }
        }
    }
}
