/*
 * Drives DNP3 outstations as a master, over TCP or a serial port, and maps their point values to
 * named tags. StartTask picks the transport from the task URL, and ConnectTcp or ConnectSerialPort
 * then builds a channel with one association and a one-second class poll. Each connect stores the
 * channel and its ReadHandler under the task id and then calls IOBuilder, which hooks Read and
 * Write into the base driver. ReadHandler callbacks fill a keyed buffer such as "AI3" that Read
 * matches against configured addresses and then clears. Write turns tag values into direct-operate
 * commands or string attribute writes.
 */
using dnp3;
using TORDEVAN;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MoreLinq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace dxdnp3
{
    public class DNP3 : DXDriver<DNP3Config, DNP3ConfigTask, DNP3ConfigJson, DNP3ConfigTaskJson>
    {
        //AssociationId
        private AssociationId associationId;


        //Module
        protected override ModuleType DEFAULT_MODULETYPE => ModuleType.Driver;

        protected override string DEFAULT_ADDINNAME => "DNP3";


        //Connector
        protected override string CSV_DEFAULT_CONTENT =>
            "disable,name,description,address\n";


        /// <summary>
        /// Keyed by task id. Filled by ConnectTcp and ConnectSerialPort, read by Read and Write,
        /// and emptied by StopDevices.
        /// </summary>
        private ConcurrentDictionary<string, MasterChannel> channel_list = new();

        /// <summary>
        /// Keyed by task id, and kept in step with channel_list so that Read finds the buffer
        /// belonging to the same channel.
        /// </summary>
        private ConcurrentDictionary<string, ReadHandler> handler_list = new();

        private ConcurrentDictionary<string, ConcurrentDictionary<string, AssociationId>> channel_association = new();

        private ConcurrentDictionary<string, List<string>> modbusnet_monitoredItemsList = new();

        /// <summary>
        /// One dnp3 runtime is created with the driver and shared by every channel it opens.
        /// </summary>
        private Runtime runtime = new Runtime(new RuntimeConfig()
        {
            NumCoreThreads = 0
        });
        public DNP3(CommandLineOption _cmdline, ILogger<DNP3> _logger,
            IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime)
        {
        }

        /// <summary>
        /// The client argument is not used. Read runs through TriggerTask, and Write receives a
        /// name-to-value map from WriteProcess.
        /// </summary>
        protected override void IOBuilder(dynamic? client, DNP3ConfigTask task, CancellationToken token)
        {
            TriggerTask(task, token, () => { Read(task, token); });
            WriteProcess(task, token, name2value => { Write(task, name2value, token); });
        }


        //Connect to the specific DNP3 device
        protected override bool StartTask(DNP3ConfigTask task, CancellationToken token)
        {
            //url
            if (!string.IsNullOrWhiteSpace(task.url))
            {
                if (task.url.Contains("localhost", StringComparison.InvariantCultureIgnoreCase))
                {
                    foreach (IPAddress item in Dns.GetHostAddresses("localhost"))
                    {
                        if (item.AddressFamily == AddressFamily.InterNetwork)
                        {
                            task.url = task.url.Replace("localhost", item.ToString());
                        }
                    }
                }

                if (IsSerialPort(task.url))
                {
                    ConnectSerialPort(task, token);
                }
                else if (Common.ReadServerSetting(task.url, out string host, out int port, 20000) &&
                         host.Any() && port <= 65535)
                {
                    ConnectTcp(task, host, port, token);
                }
                else
                {
                    status.LogWarning($"Failed to load DNP3 Master {task.id}. Invalid URL: {task.url}.");
                }
            }

            else
            {
                status.LogWarning($"Failed to load DNP3 Master " +
                                  $"{task.id}. URL is not configured.");
            }

            // Returns true in every branch. A bad or missing URL is reported only as a warning in
            // status.
            return true;
        }

        /// <summary>
        /// Counts Linux tty device names as serial ports, and also Windows COM names with an
        /// optional \\.\ prefix followed only by digits.
        /// </summary>
        private static bool IsSerialPort(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            //就電腦上的資訊判斷
            if (url.Contains("ttyS", StringComparison.InvariantCultureIgnoreCase) ||
                url.Contains("ttyUSB", StringComparison.InvariantCultureIgnoreCase) ||
                url.Contains("ttyAMA", StringComparison.InvariantCultureIgnoreCase))
                return true;
            // Example: "\\.\COM12" becomes "COM12", and the digits "12" make it a serial port.
            // Plain "COM" fails the length check, and "COM1A" fails the digit check.
            string portName = url.StartsWith("\\\\.\\") ? url.Substring(4) : url;
            if (portName.Length > 3 && portName.StartsWith("COM", StringComparison.InvariantCultureIgnoreCase))
            {
                return portName.Substring(3).All(char.IsDigit);
            }

            return false;
        }


        /// <summary>
        /// Master link address 2, with protocol decoding logged only down to application object
        /// values.
        /// </summary>
        private static MasterChannelConfig GetMasterChannelConfig()
        {
            return new MasterChannelConfig(2).WithDecodeLevel(DecodeLevel.Nothing().WithApplication(AppDecodeLevel.ObjectValues));
        }
        /// <summary>
        /// The event-class arguments control unsolicited reporting at startup and whether events
        /// trigger extra scans. Classes.All() asks for a startup integrity poll of every class. A
        /// keep-alive runs after 60 seconds without link activity.
        /// </summary>
        private static AssociationConfig GetAssociationConfig()
        {
            return new AssociationConfig(
       EventClasses.All(),
       EventClasses.All(),
       Classes.All(),
       EventClasses.None()
   ).WithKeepAliveTimeout(TimeSpan.FromSeconds(60));
        }
        private void ConnectTcp(DNP3ConfigTask device, string server, int port, CancellationToken token)
        {
            string endpoint = server + ":" + port;

            // LinkErrorMode.Close closes the connection when link-layer errors occur. The state
            // listener reports each connection state change through status.
            MasterChannel channel = MasterChannel.CreateTcpChannel(
    runtime,
    LinkErrorMode.Close,
    GetMasterChannelConfig(),                         
    new EndpointList(endpoint), 
    new ConnectStrategy(),                      
    new ClientStateListener(device.id, device.url, status)
);

            ReadHandler handler = new ReadHandler();

            // Outstation address 1. The handler is the same object stored in handler_list, so Read
            // sees every value this association receives.
            associationId = channel.AddAssociation(
                1,
                GetAssociationConfig(),
                handler,
                new AssociationHandler(),
                new AssociationInformation()
            );

            // Polls class 0, 1, 2 and 3 data every second, so the buffer keeps being refreshed
            // between Read calls.
            channel.AddPoll(
                associationId,
                Request.ClassRequest(true, true, true, true),
                TimeSpan.FromSeconds(1)
            );

            // The channel does no I/O until it is enabled, so it must be enabled after the
            // association and poll are added.
            channel.Enable();

            // Store channel and handler
            channel_list[device.id] = channel;
            handler_list[device.id] = handler;

            status.LogSuccess($"Successfully loaded DNP3 TCP Master {device.id} at URL: {device.url}.");

            //IOBuilder
            IOBuilder(channel, device, token);
        }

        /// <summary>
        /// Mirrors ConnectTcp, but uses default SerialSettings with the URL as the port name, and
        /// retries opening the port after 5 seconds.
        /// </summary>
        private void ConnectSerialPort(DNP3ConfigTask task, CancellationToken token)
        {
            // Serial settings
            SerialSettings serial_settings = new SerialSettings();

            // Create the serial master
            MasterChannel channel = MasterChannel.CreateSerialChannel(
                runtime,
                GetMasterChannelConfig(),
                task.url,
                serial_settings,
                TimeSpan.FromSeconds(5),
                new PortStateListener(task.id, task.url, status)
            );

            ReadHandler handler = new ReadHandler();

            associationId = channel.AddAssociation(
                1,
                GetAssociationConfig(),
                handler,
                 new AssociationHandler(),
                new AssociationInformation()
                );

            channel.AddPoll(
                associationId,
                Request.ClassRequest(true, true, true, true),
                TimeSpan.FromSeconds(1)
            );

            channel.Enable();

            // Store channel and handler
            channel_list[task.id] = channel;
            handler_list[task.id] = handler;

            status.LogSuccess($"Successfully loaded DNP3 Serial Master {task.id} at URL: {task.url}.");

            //IOBuilder
            IOBuilder(channel, task, token);
        }
        /// <summary>
        /// Disable stops communication before Shutdown releases the channel, after which it cannot
        /// be used again.
        /// </summary>
        private void CloseConnection(MasterChannel channel)
        {
            channel.Disable();
            channel.Shutdown();
        }


        /// <summary>
        /// Only channel_list is emptied here. Each channel is disabled and shut down before the
        /// list is cleared.
        /// </summary>
        protected override void StopDevices()
        {
            if (channel_list.Any())
            {
                status.LogInformation("Stopping DNP3 Master(s)...");

                foreach (var item in channel_list)
                {
                    CloseConnection(item.Value);
                }

                channel_list.Clear();
            }
        }

        /// <summary>
        /// The dictionary indexer throws if the task id has no channel, and that happens before the
        /// try block.
        /// </summary>
        private void Read(DNP3ConfigTask device, CancellationToken token)
        {
            MasterChannel connector = channel_list[device.id];

            try
            {
                Request request = new Request();
                request.AddSpecificAttribute(254, 0);

                // The returned task is not awaited, so the matching below uses whatever the
                // handler has buffered so far, including values from the periodic poll.
                connector.Read(associationId, request);

                // Addresses match buffer keys case-insensitively, so an address of "ai3" picks up
                // the key "AI3" and sets the tag with the current local time.
                foreach (var item in device.dataVal)
                {
                    handler_list[device.id].buffer.ForEach(d =>
                    {
                        if (d.Key.ToLower()==item.address.ToLower())
                        {
                            var tag = new TagData(item.name, System.DateTime.Now, d.Value);
                            SetTag(tag, null, device.uniqueTaskId);
                        }
                    });
                }

                // Clearing the buffer means a point is published again only after a new response
                // or poll refills its key.
                handler_list[device.id].buffer.Clear();
            }
            catch (Exception ex)
            {
                status.LogException(ex);
            }
        }
        /// <summary>
        /// Only configured items whose name appears in the incoming map are written. Items are
        /// processed in dataVal order, and each write blocks until it completes.
        /// </summary>
        private void Write(DNP3ConfigTask task, Dictionary<string, dynamic?> name2value, CancellationToken token)
        {
            var list_wtite = task.dataVal.Where(x => name2value.ContainsKey(x.name!)).ToList();

            if (list_wtite.Any())
            {
                MasterChannel channel = channel_list[task.id];

                list_wtite.ForEach(t =>
                {
                    // Upper-casing makes prefixes such as "bo" and "ao" count. A null address
                    // becomes empty and falls through to the string attribute write.
                    string address = t.address?.ToUpper() ?? "";
                    if (address.StartsWith("BO") || address.StartsWith("AO"))
                    {
                        var commands = new CommandSet();
                        // The index is the text after the two-letter prefix, for example "AO12"
                        // gives 12. Non-numeric text makes ushort.Parse throw, and nothing in
                        // Write catches it.
                        ushort index = ushort.Parse(address.Substring(2));
                        double value = Convert.ToDouble(name2value[t.name!]);
                        // For BO, any non-zero value sends LatchOn and zero sends LatchOff. For
                        // AO, the value is sent as a double-precision analog output command.
                        if (address.StartsWith("BO"))
                            commands.AddG12V1U16(index, Group12Var1.FromCode(ControlCode.FromOpType(value != 0 ? OpType.LatchOn : OpType.LatchOff)));
                        else
                            commands.AddG41V4U16(index, value);
                        channel.Operate(associationId, CommandMode.DirectOperate, commands).GetAwaiter().GetResult();
                    }
                    else
                    {
                        // Send a response
                        var request = new Request();
                        // Other addresses send the tag value's text as a string attribute and
                        // expect an empty response.
                        request.AddStringAttribute(245, 0, name2value[t.name!].ToString());
                        channel.SendAndExpectEmptyResponse(associationId, FunctionCode.Write, request).GetAwaiter().GetResult();
                    }


                });
            }
        }
    }

    /// <summary>
    /// Logs each TCP client state change in status, prefixed with the task id and URL.
    /// </summary>
    class ClientStateListener : IClientStateListener
    {

        private string id;
        private string url;
        private Status status;

        public ClientStateListener(string id, string url, Status status)
        {
            this.id=id;
            this.url=url;
            this.status=status;
        }
        public void OnChange(ClientState state)
        {
            status.LogInformation($"{id} ({url}) : {state}.");
        }
    }

    /// <summary>
    /// Logs each serial port state change in status, prefixed with the task id and URL.
    /// </summary>
    class PortStateListener : IPortStateListener
    {
        private string id;
        private string url;
        private Status status;

        public PortStateListener(string id, string url, Status status)
        {
            this.id=id;
            this.url=url;
            this.status=status;
        }
        public void OnChange(PortState state)
        {
           status.LogInformation($"{id} ({url}) : {state}.");
        }
    }

    /// <summary>
    /// Stores each point received by the association under a type prefix plus its index. A later
    /// value for the same key overwrites the earlier one, and point types without a handler body
    /// are dropped.
    /// </summary>
    class ReadHandler : IReadHandler {
		/// <summary>
		/// Written from library callbacks and read and cleared by Read, hence a concurrent
		/// dictionary.
		/// </summary>
		public ConcurrentDictionary<string, dynamic> buffer = new();


        public void BeginFragment(ReadType readType, ResponseHeader header)
        {
        }

        public void EndFragment(ReadType readType, ResponseHeader header)
        {
        }

        public void HandleBinaryInput(HeaderInfo info, ICollection<BinaryInput> values)
        {
            foreach (var value in values)
            {
                string key = "BI" + value.Index.ToString();
                buffer[key] = value.Value;
            }
        }     
        /// <summary>
        /// Keys use the DBBI prefix, so these points never collide with plain BI keys.
        /// </summary>
        public void HandleDoubleBitBinaryInput(HeaderInfo info, ICollection<DoubleBitBinaryInput> values)
        {
            foreach (var value in values)
            {
                string key = "DBBI" + value.Index.ToString();
                buffer[key] = value.Value;
            }
        }
        /// <summary>
        /// Uses the same BO prefix as binary output commands in Write, so one address both reads
        /// the status and writes the output.
        /// </summary>
        public void HandleBinaryOutputStatus(HeaderInfo info, ICollection<BinaryOutputStatus> values)
        {
            foreach (var value in values)
            {
                string key = "BO" + value.Index.ToString();
                buffer[key] = value.Value;
            }
        }
        public void HandleCounter(HeaderInfo info, ICollection<Counter> values) { }
        public void HandleFrozenCounter(HeaderInfo info, ICollection<FrozenCounter> values) { }
        public void HandleAnalogInput(HeaderInfo info, ICollection<AnalogInput> values)
        {
            foreach (var value in values)
            {
                string key = "AI" + value.Index.ToString();
                buffer[key] = value.Value;
            }
        }
        public void HandleFrozenAnalogInput(HeaderInfo info, ICollection<FrozenAnalogInput> values) { }
        /// <summary>
        /// Uses the AO prefix that Write also recognizes, so the same address can be read and
        /// written.
        /// </summary>
        public void HandleAnalogOutputStatus(HeaderInfo info, ICollection<AnalogOutputStatus> values) 
        {
            foreach (var value in values)
            {
                string key = "AO" + value.Index.ToString();
                buffer[key] = value.Value;
            }
        }
        public void HandleOctetString(HeaderInfo info, ICollection<OctetString> values) { }

        // Attribute handlers
        public void HandleStringAttr(HeaderInfo info, StringAttr attr, byte set, byte var, string value) { }
        public void HandleUintAttr(HeaderInfo info, UintAttr attr, byte set, byte var, uint value) { }
        public void HandleBoolAttr(HeaderInfo info, BoolAttr attr, byte set, byte var, bool value) { }
        public void HandleIntAttr(HeaderInfo info, IntAttr attr, byte set, byte var, int value) { }
        public void HandleTimeAttr(HeaderInfo info, TimeAttr attr, byte set, byte var, ulong value) { }
        public void HandleFloatAttr(HeaderInfo info, FloatAttr attr, byte set, byte var, double value) { }
        public void HandleVariationListAttr(HeaderInfo info, VariationListAttr attr, byte set, byte var, ICollection<AttrItem> value) { }
        public void HandleOctetStringAttr(HeaderInfo info, OctetStringAttr attr, byte set, byte var, ICollection<byte> value) { }
        public void HandleBitStringAttr(HeaderInfo info, BitStringAttr attr, byte set, byte var, ICollection<byte> value) { }
        public void HandleBinaryOutputCommandEvent(HeaderInfo info, ICollection<BinaryOutputCommandEvent> values) { }
        public void HandleAnalogOutputCommandEvent(HeaderInfo info, ICollection<AnalogOutputCommandEvent> values) { }
        public void HandleUnsignedInteger(HeaderInfo info, ICollection<UnsignedInteger> values) { }
    }

    /// <summary>
    /// Provides the master's clock to the dnp3 library.
    /// </summary>
    class AssociationHandler : IAssociationHandler
    {
		public UtcTimestamp GetCurrentTime()
		{
			// The timestamp is whole milliseconds since the Unix epoch in UTC, with the fraction
			// dropped by the ulong cast.
			return UtcTimestamp.Valid(
				(ulong)DateTime.UtcNow.Subtract(DateTime.UnixEpoch).TotalMilliseconds
			);
		}
	}


}
