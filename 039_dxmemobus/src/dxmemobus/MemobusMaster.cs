using TORDEVAN;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using HslCommunication;
using HslCommunication.Core;
using HslCommunication.Profinet.YASKAWA;
using HslCommunication.LogNet;

namespace dxmemobus
{
	/// <summary>
	/// Per-task state such as batches, counters, circuit-breaker fields and send times lives on
	/// each MemobusConfigTask, while connections live in the shared pool below, so several tasks
	/// can use one connection.
	/// </summary>
	public class MemobusMaster : DXDriver<MemobusConfig, MemobusConfigTask, MemobusConfigJson, MemobusConfigTaskJson>
	{
		/// <summary>
		/// Number of consecutive failed Read cycles that opens a task's circuit; with 3, the third
		/// failing cycle in a row suspends polling.
		/// </summary>
		const int CIRCUIT_BREAKER_THRESHOLD = 3;
		/// <summary>
		/// How long an open circuit skips Read cycles, counted from the latest failure; 30000 ms
		/// appears in the log as 30s.
		/// </summary>
		const int CIRCUIT_BREAKER_RECOVERY_MS = 30000;

		protected override ModuleType DEFAULT_MODULETYPE { get { return ModuleType.native; } }
		protected override string DEFAULT_ADDINNAME { get { return "Yaskawa Memobus"; } }
		// CSV default content
		protected override string CSV_DEFAULT_CONTENT => "disable,name,description,address,type,length,default,scale" + "\r\n";

		/// <summary>
		/// Runs once before the first MemobusMaster is created, so the code-page encodings are
		/// registered before any task encodes or decodes strings.
		/// </summary>
		static MemobusMaster()
		{
			// To enable Support for Code Page 1252 (Older 1-byte alphabets)
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		/// <summary>
		/// Connection pool keyed by "host:port"; StartTask fills it and StopDevices closes each
		/// entry. A pooled connection keeps the settings and log handler of the task that created
		/// it.
		/// </summary>
		private ConcurrentDictionary<string, MemobusTcpNet> YaskawaMemobusNetList = new();

		// Constructor
		public MemobusMaster(CommandLineOption _cmdline, ILogger<MemobusMaster> _logger, IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime) { }

		/// <summary>
		/// Called by the base driver; if the code is rejected, only an error is logged and the
		/// method returns normally.
		/// </summary>
		protected override void InitializeLicense()
		{
			if (!Authorization.SetAuthorizationCode("<HSL_AUTHORIZATION_CODE>"))
				status.LogError("Authorization failed! The current program only run for 8 hours every time it is started");
		}

		/// <summary>
		/// Prepares a task once its connection is ready. Bool tags are read one by one, and all
		/// other tags are packed into register batches. task.batch counts the requests per cycle,
		/// which is the bool tags plus the random-read calls, and WriteLog uses it to know when a
		/// cycle's responses are complete. Example: 2 bools and one batch give batch = 3.
		/// </summary>
		protected override void IOBuilder(object client, MemobusConfigTask task, CancellationToken token)
		{
			// The cast holds because StartTask passes a MemobusTcpNet.
			MemobusTcpNet memobus = (MemobusTcpNet)client;
			task.singlePollBatch = task.dataVal.Where(x => x.type == "bool" || x.type == "boolean").ToList();
			// Batches must exist before their address lists are built, and the two lists stay
			// index-aligned: entry i of randomAddresses is the expanded address list for entry i
			// of randomReadBatch.
			task.randomReadBatch = LoadRandomReadRequest(task.dataVal);
			task.randomAddresses = LoadRandomReadAddresses(task.randomReadBatch);
			task.batch = task.singlePollBatch.Count + task.randomAddresses.Count;
			SetTag(new TagData(string.Join('.', [GetStatusID(task), "status.batch"]), DateTime.Now, task.batch), uniqueTaskId: task.uniqueTaskId);
			// Each trigger runs one Read cycle on the shared connection.
			TriggerTask(task, token, () =>
			{
				Read(memobus, task, token);
			});

			// Writes only touch tags named in the incoming map; types containing "int8", which
			// includes "uint8", are dropped before NormalWrite.
			WriteProcess(task, token, (Dictionary<string, object> name2value) =>
			{
				// Filter to only include tags that have matching name keys
				var filteredTags = task.dataVal.Where(x => name2value.ContainsKey(x.name)).Where(x => !x.type.Contains("int8")).ToList();
				// Proceed with filtered tags
				ProcessWrite(memobus, filteredTags, name2value, task.encoding, task.dataFormat, task.stringReverse, task.url, token);
			});
		}
		/// <summary>
		/// Returns true once a connection is attached and IOBuilder has run. Returns false on an
		/// unparsable URL or a port above 65535, on cancellation during connection retries, or
		/// after an exception.
		/// </summary>
		protected override bool StartTask(MemobusConfigTask task, CancellationToken token)
		{
			if (Common.ReadServerSetting(task.url, out string address, out int port, 3881) && address.Any() && port <= 65535)
			{
				try
				{
					// Connection pooling: reuse existing connection if same host:port
					var poolKey = address + ":" + port.ToString();
					MemobusTcpNet YaskawaMemobusNet;
					// A reused connection is not reconfigured, so this task's cputo, cpufrom, data
					// format and timeout do not apply to it.
					if (YaskawaMemobusNetList.TryGetValue(poolKey, out var existingNet))
					{
						YaskawaMemobusNet = existingNet;
						status.LogSuccess($"Reusing Memobus connection at {task.url} for task {task.id}.");
					}
					else
					{
						YaskawaMemobusNet = new MemobusTcpNet(address, port);
						// Configure Logging
						YaskawaMemobusNet.LogNet = new LogNetSingle("");
						// Protocol log events go to WriteLog bound to this task, so traffic and
						// timing tags on a shared connection are credited to the task that opened
						// it.
						YaskawaMemobusNet.LogNet.BeforeSaveToFile += (sender, e) => { WriteLog(e, task); };
						// Setup Memobus
						YaskawaMemobusNet.CpuTo = task.cputo;
						YaskawaMemobusNet.CpuFrom = task.cpufrom;
						// This sets the library's own conversions; ReadRandom and NormalWrite also
						// reorder bytes themselves with the task's dataFormat.
						YaskawaMemobusNet.ByteTransform.DataFormat = task.dataFormat;
						YaskawaMemobusNet.ByteTransform.IsStringReverseByteWord = task.stringReverse;
						YaskawaMemobusNet.ConnectTimeOut = task.timeout;
						YaskawaMemobusNet.ReceiveTimeOut = task.timeout;
						OperateResult connect = YaskawaMemobusNet.ConnectServer();
						// Retries every second until connected. Only the first failure is logged.
						bool logOnce = true;
						do
						{
							if (connect.IsSuccess)
								status.LogSuccess("Successfully loaded Memobus IP at " + task.url + ".");
							else
							{
								if (logOnce)
								{
									status.LogError("Failed loading Memobus at " + task.url + "." + connect.Message);
									logOnce = false;
								}
								// WaitOne returns true only when the token is cancelled, which
								// ends StartTask with false; otherwise it times out after 1000 ms
								// and the connect is retried.
								if (token.WaitHandle.WaitOne(1000))
									return false;
								connect = YaskawaMemobusNet.ConnectServer();
							}
						} while (connect.IsSuccess != true);
						// If another task added the same key in the meantime, the pooled
						// connection is used and this one is not used further.
						if (!YaskawaMemobusNetList.TryAdd(poolKey, YaskawaMemobusNet))
						{
							YaskawaMemobusNet = YaskawaMemobusNetList[poolKey];
						}
					}
					IOBuilder(YaskawaMemobusNet, task, token);
					return true;
				}
				catch (Exception e)
				{
					// Any exception from connecting or from IOBuilder is logged, and the method
					// falls through to return false.
					status.LogException(e, $"Please use a valid slot number.\nA valid slot number of {task.id} needs to be non-negative integer.");
				}
			}
			else
				status.LogWarning("Failed to load Memobus. Invalid address " + task.url + ".");
			return false;
		}

		/// <summary>
		/// Splits on runs of colons and whitespace and returns the third token (index 2), which
		/// WriteLog uses as the key that pairs a send message with its receive. Text with fewer
		/// than three tokens makes the indexing throw.
		/// </summary>
		string GetSecondByteViaSplit(string hexString)
		{
			string[] bytes = Regex.Split(hexString.Trim(), @"[:\s]+");
			return bytes[2];
		}

		/// <summary>
		/// Active only at verbose level 2. A Send event bumps status.tx and stores its time in
		/// microseconds under the message key. A Recv event bumps status.rx and adds the time since
		/// the matching send to a per-thread sum. When a thread has seen task.batch responses, the
		/// sum is published as status.time, the max/min tags are updated if exceeded, and the sum
		/// and count reset. Example: batch 3 with round trips of 400, 500 and 600 µs publishes
		/// 1500.
		/// </summary>
		void WriteLog(HslEventArgs e, MemobusConfigTask task)
		{
			if (cmdline.verbose == 2)
			{
				DateTime dateTimeNow = DateTime.Now;
				HslMessageItem message = e.HslMessage;
				if (message.Text.Contains("Send"))
				{
					SetTag(new TagData(string.Join('.', [GetStatusID(task), "status.tx"]), dateTimeNow, ++task.sendCount), uniqueTaskId: task.uniqueTaskId);
					string sendTime = GetSecondByteViaSplit(message.Text);
					// A repeated key overwrites the earlier send time, so a receive is measured
					// against the latest send with that key.
					if (!task.sendTime.TryAdd(sendTime, ParseAPI.ToEpochMicrosecond(message.Time)))
						task.sendTime[sendTime] = ParseAPI.ToEpochMicrosecond(message.Time);
				}
				else if (message.Text.Contains("Recv"))
				{
					SetTag(new TagData(string.Join('.', [GetStatusID(task), "status.rx"]), dateTimeNow, ++task.recvCount), uniqueTaskId: task.uniqueTaskId);
					string recvTime = GetSecondByteViaSplit(message.Text);
					long elapsedTime = ParseAPI.ToEpochMicrosecond(message.Time) - task.sendTime[recvTime];
					// Sums and counts are kept per ThreadId, so responses handled on different
					// threads build separate totals.
					if (!task.totalCycleTime.ContainsKey(message.ThreadId))
					{
						task.totalCycleTime.TryAdd(message.ThreadId, elapsedTime);
						task.batchCount.TryAdd(message.ThreadId, 1);
					}
					else
					{
						task.totalCycleTime[message.ThreadId] += elapsedTime;
						task.batchCount[message.ThreadId] += 1;
					}
					if (task.batchCount[message.ThreadId] == task.batch)
					{
						SetTag(new TagData(string.Join('.', [GetStatusID(task), "status.time"]), dateTimeNow, task.totalCycleTime[message.ThreadId]), uniqueTaskId: task.uniqueTaskId);
						if (task.maxCycleTime < task.totalCycleTime[message.ThreadId])
						{
							task.maxCycleTime = task.totalCycleTime[message.ThreadId];
							SetTag(new TagData(string.Join('.', [GetStatusID(task), "status.time.max"]), dateTimeNow, task.totalCycleTime[message.ThreadId]), uniqueTaskId: task.uniqueTaskId);
						}
						if (task.minCylcleTime > task.totalCycleTime[message.ThreadId])
						{
							task.minCylcleTime = task.totalCycleTime[message.ThreadId];
							SetTag(new TagData(string.Join('.', [GetStatusID(task), "status.time.min"]), dateTimeNow, task.totalCycleTime[message.ThreadId]), uniqueTaskId: task.uniqueTaskId);
						}
						task.totalCycleTime[message.ThreadId] = 0;
						task.batchCount[message.ThreadId] = 0;
					}
				}
				// The heartbeat and raw traffic tags are updated for every log event, not only for
				// sends and receives.
				SetTag(new TagData(string.Join('.', [GetStatusID(task), "status.hearbeat"]), dateTimeNow, message.Time), uniqueTaskId: task.uniqueTaskId);
				SetTag(new TagData(string.Join('.', [GetStatusID(task), "status.traffic"]), dateTimeNow, message.ToString()), uniqueTaskId: task.uniqueTaskId);
			}
		}

		/// <summary>
		/// Closes each pooled connection once, even when several tasks share it.
		/// </summary>
		protected override void StopDevices()
		{
			status?.LogInformation("Stopping Memobus...");
			if (YaskawaMemobusNetList.Any())
			{
				foreach (var kvp in YaskawaMemobusNetList)
					kvp.Value.ConnectClose();
			}
		}

		/// <summary>
		/// A successful cycle closes an open circuit and clears the failure count. Failures count
		/// up: the one reaching CIRCUIT_BREAKER_THRESHOLD opens the circuit, and later failures
		/// while it is open restart the recovery timer. Example: fail, fail, fail opens it at the
		/// third; 30 s later Read tries again, and one more failure keeps it open for another 30 s.
		/// </summary>
		void UpdateCircuitBreaker(MemobusConfigTask device, bool hadSuccess)
		{
			if (hadSuccess)
			{
				if (device.circuitOpen)
				{
					device.circuitOpen = false;
					status.LogSuccess($"Target {device.url} recovered, resuming normal polling.");
				}
				device.consecutiveFailures = 0;
				return;
			}

			device.consecutiveFailures++;
			if (device.consecutiveFailures >= CIRCUIT_BREAKER_THRESHOLD && !device.circuitOpen)
			{
				device.circuitOpen = true;
				device.circuitOpenedAt = DateTime.Now;
				status.LogWarning($"Target {device.url} unreachable after {CIRCUIT_BREAKER_THRESHOLD} cycles. Polling suspended for {CIRCUIT_BREAKER_RECOVERY_MS / 1000}s.");
			}
			else if (device.circuitOpen)
			{
				// Each failure during open circuit resets the recovery timer
				device.circuitOpenedAt = DateTime.Now;
			}
		}

		/// <summary>
		/// One polling cycle. While the circuit is open and the recovery time has not passed, the
		/// cycle is skipped without touching status; after that it runs as a trial. A failed
		/// request marks the task offline, but the remaining requests still run. The task is marked
		/// OK only if every request in the cycle succeeded.
		/// </summary>
		void Read(MemobusTcpNet client, MemobusConfigTask task, CancellationToken token)
		{
			if (task.circuitOpen)
			{
				if ((DateTime.Now - task.circuitOpenedAt).TotalMilliseconds < CIRCUIT_BREAKER_RECOVERY_MS)
					return;
				status.LogInformation($"Circuit breaker recovery attempt for {task.url}...");
			}
			bool cycleOK = true;
			if (task.randomAddresses.Any())
			{
				for (int i = 0; i < task.randomAddresses.Count; i++)
				{
					// Index i selects parallel entries: the expanded address strings for this
					// request and the tag dictionary used to decode its bytes.
					var result = client.ReadRandom(task.randomAddresses[i].ToArray());
					if (result.IsSuccess)
					{
						ReadRandom(result.Content, task.randomReadBatch[i], task.dataFormat, task.encoding, task.stringReverse);
					}
					else
					{
						SetTaskStatusCode(task, 0);
						SetTaskStatus(task, false);
						SetDeviceOffline(task);
						cycleOK = false;
						status.LogError($"{task.url} - Random Rd Err ({string.Join(',', task.randomReadBatch[i].Keys.Select(x => x.name))}): {result.Message}");
					}
				}
			}
			foreach (MemobusConfigData tagData in task.singlePollBatch)
			{
				// Bool addresses get the same hex-to-decimal rewrite as register addresses.
				var result = client.ReadBool(ConvertHexaToDecimal(tagData.address));
				if (result.IsSuccess)
					SetTag(tagData.name, DateTime.Now, result.Content, uniqueTaskId: task.uniqueTaskId);

				else
				{
					SetTaskStatusCode(task, 0);
					SetTaskStatus(task, false);
					SetDeviceOffline(task);
					cycleOK = false;
					status.LogError($"{task.url} - Rd Err {tagData.address}: {result.Message}");
				}
			}
			if (cycleOK)
			{
				SetTaskStatus(task, true);
				SetTaskStatusCode(task, 1);
			}
			UpdateCircuitBreaker(task, cycleOK);
		}

		/// <summary>
		/// Groups non-bool tags, in list order, into batches of at most 340 registers, and each
		/// batch becomes one ReadRandom request. A tag that would overflow the current batch starts
		/// a new one. Dictionary values are register counts. Example: 170 int32 tags fill one batch
		/// at 340, and the 171st opens a second. Types not listed in the switch, such as "int8",
		/// are not batched and so are never read.
		/// </summary>
		private List<Dictionary<MemobusConfigData, int>> LoadRandomReadRequest(List<MemobusConfigData> tTags)
		{
			List<Dictionary<MemobusConfigData, int>> randomBatch = new List<Dictionary<MemobusConfigData, int>>();
			Dictionary<MemobusConfigData, int> batch = new Dictionary<MemobusConfigData, int>();
			int checker = 0;

			void AddBatch(MemobusConfigData tag, int length)
			{
				if (checker + length > 340)
				{
					randomBatch.Add(batch);
					checker = 0;
					batch = new Dictionary<MemobusConfigData, int>();
				}
				batch.Add(tag, length);
				checker += length;
			}

			// Brand specific behavior to construct batches
			foreach (MemobusConfigData item in tTags.Where(x => x.type != "bool" && x.type != "boolean"))
			{
				switch (item.type)
				{
					case "int16":
					case "uint16":
						AddBatch(item, 1);
						break;
					case "int32":
					case "float":
					case "uint32":
					case "real32":
						AddBatch(item, 2);
						break;
					case "int64":
					case "uint64":
					case "real64":
					case "double":
						AddBatch(item, 4);
						break;
					case "string":
						if (item.length > 0)
						{
							// Two bytes per register, rounded up: length 5 gives 3 registers and
							// length 4 gives 2.
							int registerLength = item.length % 2 == 0 ? item.length / 2 : (item.length + 1) / 2;
							AddBatch(item, registerLength);
						}
						else
						{
							// Strings without a positive length are left out of every batch, so
							// they are never read.
							status.LogDebug($"Tag {item.name} string length must be larger than 0.");
						}
						break;
				}
			}
			if (batch.Any())
				randomBatch.Add(batch);
			return randomBatch;
		}

		/// <summary>
		/// Expands each batch into one flat address list, one address per register, in the order
		/// ReadRandom later walks the tags. Each tag's start address is first rewritten by
		/// ConvertHexaToDecimal. Example: an int32 tag at "M100" yields "M100" and "M101".
		/// </summary>
		public List<List<string>> LoadRandomReadAddresses(List<Dictionary<MemobusConfigData, int>> randomBatch)
		{
			// Helper function to generate incremented addresses
			List<string> GetIncrementedAddresses(string baseAddress, int count)
			{
				var prefix = "";
				var baseValue = 0;

				// Extract prefix and base value from the address
				var match = Regex.Match(baseAddress, @"^([A-Za-z]*)(\d+)$");
				// Only letters followed by digits match; anything else, such as a dotted address,
				// falls to the plain-integer parse. If that fails too, the error is logged and
				// numbering starts at 0 with no prefix.
				if (match.Success)
				{
					prefix = match.Groups[1].Value;
					baseValue = int.Parse(match.Groups[2].Value);
				}
				else
				{
					// If no prefix, treat the entire address as the base value
					if (int.TryParse(baseAddress, out int value))
						baseValue = value;
					else
						status.LogError($"Address {baseAddress} is not valid");
				}

				// Generate incremented addresses
				var addresses = new List<string>();
				for (int i = 0; i < count; i++)
				{
					addresses.Add($"{prefix}{baseValue + i}");
				}

				return addresses;
			}

			List<List<string>> finalAddress = new List<List<string>>();
			foreach (var dictionary in randomBatch)
			{
				List<string> perReadCallAddress = new List<string>();
				// ReadRandom enumerates this same dictionary instance, which keeps register
				// addresses and byte offsets aligned.
				foreach (var dict in dictionary)
				{
					string address = dict.Key.address;
					perReadCallAddress.AddRange(GetIncrementedAddresses(ConvertHexaToDecimal(address), dict.Value));
				}
				finalAddress.Add(perReadCallAddress);
			}
			return finalAddress;
		}

		/// <summary>
		/// Rewrites the hex number in I/O addresses to decimal and returns every other address
		/// unchanged. For "IB" or "OB", the final character is kept as written and the rest is
		/// converted: "IB0A3" becomes "IB103". For "I" or "O", the part before a dot is converted
		/// and the dot suffix is kept: "I1F.2" becomes "I31.2". Non-hex digits make Convert.ToInt32
		/// throw.
		/// </summary>
		private string ConvertHexaToDecimal(string input)
		{
			// Check if input starts with I or O
			if (input.StartsWith("IB") || input.StartsWith("OB"))
			{
				// The IB/OB test must come first, because the single-letter branch would read
				// "B0A3" as hex, since B is a hex digit.
				string prefix = input.Substring(0, 2);  // Extract the prefix (IB or OB)
				string numberPart = input.Substring(2);  // Remove the prefix to get the original part

				// Extract all but the last character for conversion
				string numberPartHexadecimalDigit = numberPart.Substring(0, numberPart.Length - 1);
				string numberPartNonHexadecimalDigit = numberPart[numberPart.Length - 1].ToString();  // Get the last character

				int decimalValue = Convert.ToInt32(numberPartHexadecimalDigit, 16);  // Convert to hexadecimal

				return $"{prefix}{decimalValue}{numberPartNonHexadecimalDigit}";  // Combine prefix, converted value, and last character
			}
			else if (input.StartsWith("I") || input.StartsWith("O"))
			{
				string prefix = input.Substring(0, 1);  // Extract the prefix (I or O)
				string numberPart = input.Substring(1);  // Remove the prefix to get the original part

				// Split numberPart into main and fractional part (if a decimal point exists)
				string mainPart;
				string decimalPart = "";
				int decimalIndex = numberPart.IndexOf('.');

				if (decimalIndex >= 0)
				{
					mainPart = numberPart.Substring(0, decimalIndex);  // Everything before the decimal
					decimalPart = numberPart.Substring(decimalIndex);  // The decimal point and beyond
				}
				else
				{
					mainPart = numberPart;  // No decimal part to extract
				}

				int decimalValue = Convert.ToInt32(mainPart, 16);  // Convert only the main part to decimal

				// Combine prefix, converted main part, and any decimal portion
				return $"{prefix}{decimalValue}{decimalPart}";
			}

			// Return the original input if it doesn't start with I or O
			return input;
		}
		/// <summary>
		/// Decodes one ReadRandom response. Tags are taken in dictionary order, and each consumes
		/// its register count times 2 bytes from a running offset, so each tag's bytes begin where
		/// the previous tag's ended. Numeric values pass through ApplyByteOrder and BitConverter
		/// and are multiplied by the tag's scale; for example, raw 250 with scale 0.1 becomes 25.
		/// </summary>
		void ReadRandom(byte[] data, Dictionary<MemobusConfigData, int> randomReadBatch, DataFormat dataFormat, Encoding encoding, bool stringReverse)
		{
			byte[] GetByteRange(int startIndex, int length)
			{
				// length should be in bytes
				byte[] result = new byte[length];
				Array.Copy(data, startIndex, result, 0, length);
				return result;
			}

			byte[] ReverseByteArray(byte[] input)
			{
				// Delegates to ApplyByteOrder with the task's dataFormat; for ABCD the bytes stay
				// in place.
				return ApplyByteOrder(input, dataFormat);
			}

			int index = 0;
			// One timestamp is shared by every tag decoded from this response.
			DateTime now = DateTime.Now;
			foreach (var tagData in randomReadBatch)
			{
				switch (tagData.Key.type)
				{
					case "int16":
						// Each numeric case hands BitConverter exactly the bytes its type needs: 2
						// for 16-bit, 4 for 32-bit and 8 for 64-bit, matching the register counts
						// from LoadRandomReadRequest.
						SetTag(tagData.Key.name, now, (tagData.Key.scale) * Convert.ToDouble(BitConverter.ToInt16(ReverseByteArray(GetByteRange(index, tagData.Value * 2)), 0)));
						index += tagData.Value * 2;
						break;
					case "uint16":
						SetTag(tagData.Key.name, now, (tagData.Key.scale) * Convert.ToDouble(BitConverter.ToUInt16(ReverseByteArray(GetByteRange(index, tagData.Value * 2)), 0)));
						index += tagData.Value * 2;
						break;
					case "int32":
						SetTag(tagData.Key.name, now, (tagData.Key.scale) * Convert.ToDouble(BitConverter.ToInt32(ReverseByteArray(GetByteRange(index, tagData.Value * 2)), 0)));
						index += tagData.Value * 2;
						break;
					case "uint32":
						SetTag(tagData.Key.name, now, (tagData.Key.scale) * Convert.ToDouble(BitConverter.ToUInt32(ReverseByteArray(GetByteRange(index, tagData.Value * 2)), 0)));
						index += tagData.Value * 2;
						break;
					case "float":
					case "real32":
						SetTag(tagData.Key.name, now, (tagData.Key.scale) * Convert.ToDouble(BitConverter.ToSingle(ReverseByteArray(GetByteRange(index, tagData.Value * 2)), 0)));
						index += tagData.Value * 2;
						break;
					case "int64":
						SetTag(tagData.Key.name, now, (tagData.Key.scale) * Convert.ToDouble(BitConverter.ToInt64(ReverseByteArray(GetByteRange(index, tagData.Value * 2)), 0)));
						index += tagData.Value * 2;
						break;
					case "uint64":
						SetTag(tagData.Key.name, now, (tagData.Key.scale) * Convert.ToDouble(BitConverter.ToUInt64(ReverseByteArray(GetByteRange(index, tagData.Value * 2)), 0)));
						index += tagData.Value * 2;
						break;
					case "real64":
					case "double":
						SetTag(tagData.Key.name, now, (tagData.Key.scale) * Convert.ToDouble(BitConverter.ToDouble(ReverseByteArray(GetByteRange(index, tagData.Value * 2)), 0)));
						index += tagData.Value * 2;
						break;
					case "string":
						var regWindow = GetByteRange(index, tagData.Value * 2);
						byte[] byteArr;
						if (stringReverse)
						{
							byteArr = new byte[regWindow.Length];
							// Swaps the two bytes of each register. The window always has an even
							// length, so i + 1 stays in range.
							for (int i = 0; i < regWindow.Length; i += 2)
							{
								byteArr[i] = regWindow[i + 1];
								byteArr[i + 1] = regWindow[i];
							}
						}
						else
						{
							byteArr = regWindow;
						}
						// Removes the trailing NUL padding left in unused register bytes.
						var value = encoding.GetString(byteArr).TrimEnd('\0');
						SetTag(tagData.Key.name, now, value);
						index += tagData.Value * 2;
						break;
					default:
						status.LogError("Invalid type " + tagData.Key.type + " for tag " + tagData.Key.name);
						break;
				}
			}
		}
		/// <summary>
		/// Reorders a value's bytes for the configured DataFormat. Example with bytes [A,B,C,D]:
		/// ABCD keeps them, DCBA gives [D,C,B,A], BADC gives [B,A,D,C], and CDAB swaps pairs and
		/// then reverses, giving [C,D,A,B]. For a 2-byte value, CDAB ends up the same as ABCD, and
		/// DCBA the same as BADC.
		/// </summary>
		private static byte[] ApplyByteOrder(byte[] input, DataFormat dataFormat)
		{
			int length = input.Length;
			byte[] output = new byte[length];

			switch (dataFormat)
			{
				case DataFormat.ABCD:
					// No reordering — Big Endian
					Array.Copy(input, output, length);
					break;

				case DataFormat.DCBA:
					// Full byte reverse — Little Endian
					for (int i = 0; i < length; i++)
						output[i] = input[length - 1 - i];
					break;

				case DataFormat.BADC:
					// Swap bytes in pairs — Middle-Big Endian
					for (int i = 0; i < length; i += 2)
					{
						output[i] = input[i + 1];
						output[i + 1] = input[i];
					}
					break;

				case DataFormat.CDAB:
					// Reverse the pairs — Middle-Little Endian
					for (int i = 0; i < length; i += 2)
					{
						output[i] = input[i + 1];
						output[i + 1] = input[i];
					}
					Array.Reverse(output);
					break;
			}

			return output;
		}

		/// <summary>
		/// Entry point for writes from WriteProcess; it passes everything straight to NormalWrite.
		/// </summary>
		void ProcessWrite(MemobusTcpNet YaskawaMemobusNet, List<MemobusConfigData> tTags, Dictionary<string, object> name2value, Encoding encoding, DataFormat dataFormat, bool stringReverse, string url, CancellationToken token)
		{
			// Proceed with normal writing
			NormalWrite(YaskawaMemobusNet, tTags, name2value, encoding, dataFormat, stringReverse, url, token);
		}

		/// <summary>
		/// Sends one WriteRandom with the given register addresses and bytes. Returns true only
		/// when the library reports success; on failure or exception it logs and returns false.
		/// </summary>
		bool RandomWrite(MemobusTcpNet YaskawaMemobusNet, List<byte> byteArr, List<ushort> address)
		{
			bool result = false;
			try
			{
				var write = YaskawaMemobusNet.WriteRandom(address.ToArray(), byteArr.ToArray());
				if (!write.IsSuccess)
				{
					status.LogError("Failed to do Random write " + write.Message);
					result = false;
				}
				else if (write.IsSuccess)
				{
					result = true;
				}
			}
			catch (Exception e)
			{
				status.LogException(e, "Failed to do Random write");
			}
			return result;
		}

		/// <summary>
		/// Writes tags one request at a time, in list order, and checks for cancellation before
		/// each tag. Bools are written directly. Numeric values are divided by the tag's scale,
		/// turned into bytes by BitConverter, reordered with ApplyByteOrder and written as a byte
		/// array, and a zero scale writes 0. Example: 25 with scale 0.1 on an int16 becomes 250. A
		/// failure or exception on one tag is logged, and the loop moves on.
		/// </summary>
		void NormalWrite(MemobusTcpNet YaskawaMemobusNet, List<MemobusConfigData> tTags, Dictionary<string, object> name2value, Encoding encoding, DataFormat dataFormat, bool stringReverse, string url, CancellationToken token)
		{
			foreach (var tag in tTags)
			{
				try
				{
					OperateResult write = null!;
					if (token.IsCancellationRequested)
					{
						return;
					}
					if (name2value.TryGetValue(tag.name, out var inputValue))
					{
						// Convert the address to a decimal if necessary
						string address = ConvertHexaToDecimal(tag.address);
						byte[] byteArr = null!;
						if (String.Compare(tag.type.ToLower(), "bool", true) == 0 || String.Compare(tag.type.ToLower(), "boolean", true) == 0)
							write = YaskawaMemobusNet.Write(address, Convert.ToBoolean(inputValue));
						else if (string.Compare(tag.type.ToLower(), "byte", true) == 0 || string.Compare(tag.type.ToLower(), "int8", true) == 0)
						{
							// Byte types cast the scaled value to a byte and write it as a 16-bit
							// value.
							var value = (byte)(tag.scale != 0 ? Convert.ToByte(inputValue) / tag.scale : 0);
							write = YaskawaMemobusNet.Write(address, (short)value);
						}
						else if (String.Compare(tag.type.ToLower(), "int16", true) == 0 || String.Compare(tag.type.ToLower(), "short", true) == 0)
						{
							var value = ApplyByteOrder(BitConverter.GetBytes(tag.scale != 0 ? (short)(Convert.ToInt16(inputValue) / tag.scale) : (short)0), dataFormat);
							byteArr = value;
						}
						else if (string.Compare(tag.type.ToLower(), "uint16", true) == 0 || string.Compare(tag.type.ToLower(), "ushort", true) == 0)
						{
							var value = ApplyByteOrder(BitConverter.GetBytes(tag.scale != 0 ? (ushort)(Convert.ToUInt16(inputValue) / tag.scale) : (ushort)0), dataFormat);
							byteArr = value;
						}
						else if (String.Compare(tag.type.ToLower(), "int32", true) == 0 || String.Compare(tag.type.ToLower(), "int", true) == 0)
						{
							var value = ApplyByteOrder(BitConverter.GetBytes(tag.scale != 0 ? (int)(Convert.ToInt32(inputValue) / tag.scale) : 0), dataFormat);
							byteArr = value;
						}
						else if (string.Compare(tag.type.ToLower(), "uint32", true) == 0 || string.Compare(tag.type.ToLower(), "uint", true) == 0)
						{
							var value = ApplyByteOrder(BitConverter.GetBytes(tag.scale != 0 ? (uint)(Convert.ToUInt32(inputValue) / tag.scale) : 0), dataFormat);
							byteArr = value;
						}
						else if (String.Compare(tag.type.ToLower(), "int64", true) == 0 || String.Compare(tag.type.ToLower(), "long", true) == 0)
						{
							var value = ApplyByteOrder(BitConverter.GetBytes(tag.scale != 0 ? (Int64)(Convert.ToInt64(inputValue) / tag.scale) : 0L), dataFormat);
							byteArr = value;
						}
						else if (string.Compare(tag.type.ToLower(), "uint64", true) == 0 || string.Compare(tag.type.ToLower(), "ulong", true) == 0)
						{
							var value = ApplyByteOrder(BitConverter.GetBytes(tag.scale != 0 ? (UInt64)(Convert.ToUInt64(inputValue) / tag.scale) : 0UL), dataFormat);
							byteArr = value;
						}
						else if (string.Compare(tag.type.ToLower(), "float", true) == 0 || string.Compare(tag.type.ToLower(), "real32", true) == 0)
						{
							var value = ApplyByteOrder(BitConverter.GetBytes(tag.scale != 0 ? (float)(Convert.ToSingle(inputValue) / tag.scale) : 0F), dataFormat);
							byteArr = value;
						}
						else if (string.Compare(tag.type.ToLower(), "double", true) == 0 || string.Compare(tag.type.ToLower(), "real64", true) == 0)
						{
							var value = ApplyByteOrder(BitConverter.GetBytes(tag.scale != 0 ? (double)(Convert.ToDouble(inputValue) / tag.scale) : 0D), dataFormat);
							byteArr = value;
						}
						else if (string.Compare(tag.type.ToLower(), "string", true) == 0 || string.Compare(tag.type.ToLower(), "str", true) == 0)
						{
							// Rounds the configured length up to whole registers and counts it in
							// bytes: length 5 gives 6. The encoded text is copied in, zero-padded
							// when shorter and cut when longer; a 2-byte encoding fills the first
							// 2 bytes and leaves 4 zeros.
							int pointCount = (tag.length % 2 == 0 ? tag.length / 2 : (tag.length + 1) / 2) * 2;
							byte[] raw = encoding.GetBytes(Convert.ToString(inputValue));
							byteArr = new byte[pointCount];
							Array.Copy(raw, byteArr, Math.Min(raw.Length, pointCount));

							// Mirrors the per-register byte swap ReadRandom applies to strings
							// when stringReverse is set.
							if (stringReverse)
							{
								byte[] reversed = new byte[pointCount];
								for (int i = 0; i < pointCount; i += 2)
								{
									reversed[i] = byteArr[i + 1];
									reversed[i + 1] = byteArr[i];
								}
								byteArr = reversed;
							}
						}

						// Only the non-bool paths fill byteArr; a type that matches no branch
						// leaves both write and byteArr null, so nothing is sent or logged.
						if (byteArr != null)
							write = YaskawaMemobusNet.Write(address, byteArr);

						// The debug line reports the register count, which is bytes / 2, or 1 for
						// a bool or byte write.
						if (write != null && write.IsSuccess)
							status.LogDebug($"{url} - Wr {tag.address} {tag.type} x{(byteArr != null ? byteArr.Length / 2 : 1)}: Success");
						else if (write != null && !write.IsSuccess)
							status.LogError("Failed to write address " + tag.address + ": " + write.Message);
					}
				}
				catch (Exception e)
				{
					status.LogError($"Failed to write to {tag.name} with the type of ({tag.type}). {e.Message}");
				}
			}
		}
	}
}
