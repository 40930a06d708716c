/*
 * Runs one or more Modbus slaves on HslCommunication's ModbusTcpServer and links their memory to
 * the module's tag system. Each configured task listens either on a TCP port or on a serial port.
 * StartTask starts a server and hooks its OnDataReceived event to ProcessOnDataReceived, which
 * decodes each request's station, function code, address and count. For client writes (0x05, 0x06,
 * 0x0F, 0x10), the affected values are read from server memory and published as tags. For client
 * reads (0x01 to 0x04), values queued by ProcessChange, or simulated values, are first written
 * into server memory; StopTask closes every server and clears the lookup tables.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using TORDEVAN;
using HslCommunication;
using HslCommunication.BasicFramework;
using HslCommunication.Core;
using HslCommunication.ModBus;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace dxmodslave
{
  class ModbusSlave : DXModule<ModbusSlaveConfig, ModbusSlaveConfigTask, ModbusSlaveConfigJson, ModbusSlaveConfigTaskJson>
  {
    /// <summary>
    /// Static, so one lock is shared by every ModbusSlave instance. It guards writeTags, which
    /// ProcessChange fills and the OnDataReceived handlers drain on other threads.
    /// </summary>
    private static readonly object writeTags_lock = new();
    /// <summary>
    /// Pending write values keyed by task id. Each list holds at most one entry per tag name
    /// because ProcessChange removes same-name entries before adding. An entry is consumed and
    /// removed when a client read covers its tag.
    /// </summary>
    private readonly Dictionary<string, List<TagData>> writeTags = new();
    protected Store store = new Store(false, false, false);

    /// <summary>
    /// Task config keyed by station ID. TryAdd keeps the first task if two tasks share a station
    /// ID.
    /// </summary>
    private readonly ConcurrentDictionary<int, ModbusSlaveConfigTask> device_list = new ConcurrentDictionary<int, ModbusSlaveConfigTask>();
    /// <summary>
    /// TCP servers keyed by station ID; StopServer closes them with ServerClose.
    /// </summary>
    private readonly ConcurrentDictionary<int, ModbusTcpServer> slave_list = new ConcurrentDictionary<int, ModbusTcpServer>();
    /// <summary>
    /// Serial servers are kept apart from the TCP ones because StopServer closes them with
    /// CloseSerialSlave instead.
    /// </summary>
    private readonly ConcurrentDictionary<int, ModbusTcpServer> serial_slave_list = new ConcurrentDictionary<int, ModbusTcpServer>();

    protected override ModuleType DEFAULT_MODULETYPE => ModuleType.MODBUS_SLAVE;
    protected override string DEFAULT_ADDINNAME => "Modbus Slave";
    protected override bool ExclusiveResourceRestart => true;
    /// <summary>
    /// Header row of a new tag CSV. addressEx selects the Modbus area as matched per function code
    /// below: 0 coils, 1 discrete inputs, 3 input registers, 4 holding registers.
    /// </summary>
    protected override string CSV_DEFAULT_CONTENT => "disable,name,description,address,stationID,type,length,default,scale,addressEx\n";

    public ModbusSlave(CommandLineOption _cmdline, ILogger<ModbusSlave> _logger, IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime)
    {
    }

    protected override void RegisterTags()
    {
      // Base registration runs first. Then each task's dataList is registered with the store that
      // ProcessChange filters incoming changes through.
      base.RegisterTags();
      config.task.ForEach(x =>
        store.Register(x.dataList, "")
      );
    }

    protected override void ModuleBuilder(CancellationToken token)
    {
      // The authorization call runs before base.ModuleBuilder.
      InitializeLicense();
      base.ModuleBuilder(token);
    }

    protected void InitializeLicense()
    {
      // A false result only logs an error; startup continues.
      if (!Authorization.SetAuthorizationCode("YOUR-HSL-AUTHORIZATION-CODE"))
      {
        status.LogError("Authorization failed! The current program only run for 8 hours every time it is started!");
      }
    }

    protected override void StopTask()
    {
      StopServer();
    }

    protected override void ProcessChange(List<TagData> data, string? topicSrc, string? topicDst)
    {
      // Null or empty input returns without touching the queue.
      if (data == null || !data.Any()) return;
      try
      {
        // Only the changes the store keeps go on. If none remain, the loop below adds nothing.
        List<TagData> filtered = store.Filter(data, false);
        // The same filtered list is queued under every task's id, so each server gets the values
        // when its own clients read those tags.
        config.task.ForEach(x =>
        {
          if (filtered.Any())
          {
            lock (writeTags_lock)
            {
              if (!writeTags.ContainsKey(x.id))
              {
                writeTags.Add(x.id, new List<TagData>());
              }
              // Older entries with the same name are dropped first, so only the newest value per
              // tag stays queued. For example, queuing Pump=true and then Pump=false leaves a
              // single Pump=false.
              writeTags[x.id].RemoveAll(t => filtered.Any(f => f.Name == t.Name));
              writeTags[x.id].AddRange(filtered);
            }
          }
        });
      }
      catch (Exception ex)
      {
        // Failures are logged with the number of incoming tags rather than thrown to the caller.
        status.LogException(ex, $"Failed to process data changes of {data.Count} tag(s).");
      }
    }

    protected override bool StartTask(ModbusSlaveConfigTask task, CancellationToken token)
    {
      // The url picks the transport: a value that parses as an integer is a TCP port, and anything
      // else is a serial port name. The method returns true in every case, also before a serial
      // port has opened.
      status.LogInformation($"Loading Modbus Slave {task.id} (address:{task.url}, station ID:{task.stationID})...");
      bool serial = false;
      ModbusTcpServer slave = new ModbusTcpServer();
      // Keeps a separate data area per station ID. The addresses used in ProcessOnDataReceived
      // carry an "s=<station>;" prefix to select it.
      slave.StationDataIsolation = true;
      // A dataSort value other than the four listed leaves the server's default byte order.
      switch (task.dataSort.ToUpper())
      {
        case "ABCD":
          slave.DataFormat = HslCommunication.Core.DataFormat.ABCD;
          break;
        case "BADC":
          slave.DataFormat = HslCommunication.Core.DataFormat.BADC;
          break;
        case "CDAB":
          slave.DataFormat = HslCommunication.Core.DataFormat.CDAB;
          break;
        case "DCBA":
          slave.DataFormat = HslCommunication.Core.DataFormat.DCBA;
          break;
      }

      // For example, url "502" starts a TCP server on port 502, while "/dev/ttyUSB0" takes the
      // serial path.
      if (int.TryParse(task.url.ToString(), out int port))
      {
        //Create Ethernet Server
        slave.ServerStart(port);
      }
      else
      {
        //Create Serial Server
        Task.Run(async () =>
        {
          // Opening the serial port runs in the background because ConnectToSerial may wait in 5 s
          // steps for a busy port. Registration and the data handler are added here only after it
          // returns.
          try
          {
            serial = await ConnectToSerial(slave, task.url.ToString()!, token);
            status.LogSuccess($"Successfully loaded Modbus Slave at {task.url}.");
            serial_slave_list.TryAdd(task.stationID, slave);
            device_list.TryAdd(task.stationID, task);
            slave.OnDataReceived += (object sender, HslCommunication.Core.Net.PipeSession source, byte[] data) =>
            {
              ProcessOnDataReceived(task, slave, data);
            };
          }
          catch (Exception ex) when (!token.IsCancellationRequested)
          {
            // The when filter lets exceptions raised after cancellation pass without being logged,
            // so a stop during the wait is not reported as a load failure.
            status.LogException(ex, $"Failed to load Modbus Slave at {task.url}.");
          }
        });
      }

      // On the TCP path, ServerStart has already run synchronously, so IsStarted reflects it here.
      // The serial path registers itself inside the background task.
      if (slave.IsStarted)
      {
        status.LogSuccess($"Successfully loaded Modbus Slave at {task.url}.");
        if (!serial) slave_list.TryAdd(task.stationID, slave);
        else
        {
          serial_slave_list.TryAdd(task.stationID, slave);
          serial = false;
        }

        device_list.TryAdd(task.stationID, task);

        // Each frame the server receives is passed to ProcessOnDataReceived together with this
        // task and this server.
        slave.OnDataReceived += (object sender, HslCommunication.Core.Net.PipeSession source, byte[] data) =>
        {
          ProcessOnDataReceived(task, slave, data);
        };
      }
      return true;
    }

    /// <summary>
    /// Loops until the port opens or the token is cancelled. On Linux, a port name made only of
    /// word characters, '/', '.' and '-' is checked with lsof; if the output names the port, it
    /// counts as occupied and the loop waits 5 s. Other platforms and names skip the check and
    /// start at once. A failed StartSerialSlave throws IOException to the caller; otherwise the
    /// result is true once the loop ends.
    /// </summary>
    private async Task<bool> ConnectToSerial(ModbusTcpServer slave, string port, CancellationToken token)
    {
      bool occupied = false;
      while (!token.IsCancellationRequested)
      {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && Regex.IsMatch(port, @"^[\w/.\-]+$"))
        {
          Task<string> outputLinux = TORDEVAN.LinuxProcess.ReadCommand("sudo lsof " + port)!;
          // .Result blocks this thread until the command finishes.
          if (outputLinux.Result.Contains(port))
          {
            // The warning is logged only on the first pass of a busy spell. occupied stays true
            // until lsof no longer lists the port.
            if (!occupied)
            {
              status.LogWarning("Serial port " + port + " is being occupied by another program");
            }
            occupied = true;
          }
          else
          {
            occupied = false;
          }
        }

        if (!occupied)
        {
          var result = slave.StartSerialSlave(port);
          if (!result.IsSuccess) throw new IOException(result.Message);
          break;
        }
        // Task.Delay throws when the token is cancelled, which ends the loop with an exception
        // rather than a return.
        await Task.Delay(TimeSpan.FromMilliseconds(5000), token);
      }
      return true;
    }

    private void StopServer()
    {
      status.LogInformation("Stopping Modbus Slave(s)...");
      //close ethernet servers
      if (slave_list.Any())
      {
        foreach (var kvp in slave_list)
        {
          kvp.Value.ServerClose();
        }
      }
      //close serial servers
      if (serial_slave_list.Any())
      {
        foreach (var kvp in serial_slave_list)
        {
          kvp.Value.CloseSerialSlave();
        }
      }
      // Clearing all three tables lets a later StartTask add the same station IDs again, since
      // TryAdd ignores keys that already exist.
      slave_list.Clear();
      serial_slave_list.Clear();
      device_list.Clear();
    }

    /// <summary>
    /// Decodes the request as a Modbus TCP frame turned into hex, two characters per byte.
    /// Characters 12-13 are byte 6 (unit ID) and 14-15 are byte 7 (function code). Characters 16-19
    /// are bytes 8-9 (start address, big-endian) and 20-23 are bytes 10-11 (register count). Frames
    /// shorter than 12 bytes are ignored.
    /// </summary>
    private void ProcessOnDataReceived(ModbusSlaveConfigTask device, ModbusTcpServer slave, byte[] data)
    {
      if (data == null || data.Length < 12) return;
      string str = SoftBasic.ByteToHexString(data);
      if (str.Length < 24) return;
      string strStationNo = str.Substring(12, 2);
      string strRegCode = str.Substring(14, 2);
      string strStartAddress = str.Substring(16, 2);
      string strStartAddress2 = str.Substring(18, 2);
      string strRegCount = str.Substring(20, 2);
      string strRegCount2 = str.Substring(22, 2);

      int numSta = int.Parse(strStationNo, System.Globalization.NumberStyles.HexNumber);
      int numReg = int.Parse(strRegCode, System.Globalization.NumberStyles.HexNumber);
      // High byte times 256 plus low byte; for example, bytes 0x01 0x2C give 1*256 + 44 = 300.
      int numAdd = int.Parse(strStartAddress, System.Globalization.NumberStyles.HexNumber) * 256 + int.Parse(strStartAddress2, System.Globalization.NumberStyles.HexNumber);
      // For single writes (0x05, 0x06), these two bytes hold the written value, and those cases
      // compare only the address.
      int regCount = int.Parse(strRegCount, System.Globalization.NumberStyles.HexNumber) * 256 + int.Parse(strRegCount2, System.Globalization.NumberStyles.HexNumber);

      // Every configured tag of this task is checked against the request. A tag matches when its
      // area (addressEx), station and address fit the function code.
      device.dataVal.ForEach(x =>
      {
        string station = "s=" + x.stationID + ";";
        // Server address of the tag. For example, stationID 2, address 10 and offset 1 give
        // "s=2;11".
        string address = station + (x.address + device.offset);
        // A tag with station 0 takes the task's station ID. The change stays on the config item,
        // so it also holds for later requests.
        if (x.stationID == 0) x.stationID = device.stationID;
        switch (numReg)
        {
          case 0x01:
            // Range check on the unshifted tag address, inclusive at both ends. With numAdd 10,
            // offset 1 and regCount 5, tags with addresses 9 through 14 match.
            if (x.addressEx == 0 && (x.address <= (numAdd - device.offset + regCount) && x.address >= (numAdd - device.offset)) && x.stationID == numSta)
            {
              string tagName = x.name;
              object? input = null;
              // Simulation inverts the current coil, so each read sees a toggled value. Otherwise,
              // a queued write for this tag supplies the value, if one exists.
              if (device.simulation)
              {
                input = !slave.ReadCoil(address);
              }
              else
              {
                // Under the lock, the last queued entry with this tag's name wins, and then all
                // entries with that name are removed, so a queued value is written only once.
                lock (writeTags_lock)
                {
                  //process write requests
                  if (writeTags.ContainsKey(device.id) && writeTags.TryGetValue(device.id, out var tags_to_write))
                  {
                    tags_to_write.ForEach(t =>
                    {
                      if (t.Name == x.name)
                      {
                        input = t.Value;
                      }
                    });
                    tags_to_write.RemoveAll(t => t.Name == x.name);
                  }
                }
              }
              // null means nothing to write, and the coil keeps its current state.
              if (input != null)
              {
                try
                {
                  // The cast expects a bool. Any other value type throws and is logged below.
                  slave.WriteCoil(address, (bool)input);
                }
                catch (Exception ex)
                {
                  status.LogException(ex, $"Function code: {numReg}, " + $"Tag: {x.name}");
                }
              }
            }
            break;
          case 0x02:
            // Discrete inputs use the same flow as coils, matched by addressEx 1.
            if (x.addressEx == 1 && (x.address <= (numAdd - device.offset + regCount) && x.address >= (numAdd - device.offset)) && x.stationID == numSta)
            {
              string tagName = x.name;
              object? input = null;
              if (device.simulation)
              {
                input = !slave.ReadDiscrete(address);
              }
              else
              {
                lock (writeTags_lock)
                {
                  //process write requests
                  if (writeTags.ContainsKey(device.id) && writeTags.TryGetValue(device.id, out var tags_to_write))
                  {
                    tags_to_write.ForEach(t =>
                    {
                      if (t.Name == x.name)
                      {
                        input = t.Value;
                      }
                    });
                    tags_to_write.RemoveAll(t => t.Name == x.name);
                  }
                }
              }
              if (input != null)
              {
                try
                {
                  slave.WriteDiscrete(address, (bool)input);
                }
                catch (Exception ex)
                {
                  status.LogException(ex, $"Function code: {numReg}, " + $"Tag: {x.name}");
                }
              }
            }
            break;
          case 0x03:
            // Holding registers, matched by addressEx 4. In simulation, ReadModbusValue reads the
            // current value and adds 1.
            if (x.addressEx == 4 && (x.address <= (numAdd - device.offset + regCount) && x.address >= (numAdd - device.offset)) && x.stationID == numSta)
            {
              string tagName = x.name;
              object? input = null;
              if (device.simulation)
              {
                // ReadModbusValue returns null for string and unknown types, so simulation writes
                // nothing for them.
                input = ReadModbusValue(slave, address, x, true);
              }
              else
              {
                lock (writeTags_lock)
                {
                  //process write requests
                  if (writeTags.ContainsKey(device.id) && writeTags.TryGetValue(device.id, out var tags_to_write))
                  {
                    tags_to_write.ForEach(t =>
                    {
                      if (t.Name == x.name)
                      {
                        input = t.Value;
                      }
                    });
                    tags_to_write.RemoveAll(t => t.Name == x.name);
                  }
                }
              }
              if (input != null)
              {
                try
                {
                  if (string.Compare(x.type, "int16", true) == 0 ||
                                      string.Compare(x.type, "uint16", true) == 0 ||
                                      string.Compare(x.type, "short", true) == 0 ||
                                      string.Compare(x.type, "ushort", true) == 0)
                  {
                    // A negative value is narrowed as signed and cast to keep its bit pattern, so
                    // -5 is written as 65531, while 40000 goes through ToUInt16 unchanged. Values
                    // outside both ranges throw and are logged.
                    slave.Write(address, Convert.ToInt32(input) < 0 ? (ushort)Convert.ToInt16(input) : Convert.ToUInt16(input));

                  }
                  else if (string.Compare(x.type, "int32", true) == 0 || string.Compare(x.type, "uint32", true) == 0)
                  {
                    // Same scheme for 32 bits: -5 becomes 4294967291. The word order across the
                    // register pair follows DataFormat.
                    slave.Write(address, Convert.ToInt64(input) < 0 ? (uint)Convert.ToInt32(input) : Convert.ToUInt32(input));

                  }
                  else if (string.Compare(x.type, "real32", true) == 0 || string.Compare(x.type, "float", true) == 0)
                  {
                    slave.Write(address, Convert.ToSingle(input));

                  }
                  else if (string.Compare(x.type, "real64", true) == 0 || string.Compare(x.type, "double", true) == 0)
                  {
                    slave.Write(address, Convert.ToDouble(input));

                  }
                  else if (string.Compare(x.type, "string", true) == 0 || string.Compare(x.type, "str", true) == 0)
                  {
                    // Writes one character per register from the tag address upward. For example,
                    // "AB" at address 100 with offset 0 writes 65 to 100 and 66 to 101. No
                    // terminator or padding is written.
                    int length = input.ToString()!.Length;
                    string val = input.ToString()!;
                    for (int k = 0; k < length; k++)
                    {
                      char c = Convert.ToChar(val.Substring(k, 1));
                      slave.Write(station + (x.address + k + device.offset), Convert.ToUInt16(c));
                    }
                  }
                }
                catch (Exception ex)
                {
                  status.LogException(ex, $"Function code: {numReg}, " + $"Tag: {x.name}");
                }
              }
            }
            break;
          case 0x04:
            // Input registers, matched by addressEx 3.
            if (x.addressEx == 3 && (x.address <= (numAdd - device.offset + regCount) && x.address >= (numAdd - device.offset)) && x.stationID == numSta)
            {
              string tagName = x.name;
              // The x=4; prefix targets the input-register area. The simulation read uses this
              // address without the station prefix, while the writes below add it.
              string inputAdd = "x=4;" + (x.address + device.offset);
              object? input = null;
              if (device.simulation)
              {
                input = ReadModbusValue(slave, inputAdd, x, true);
              }
              else
              {
                lock (writeTags_lock)
                {
                  //process write requests
                  if (writeTags.ContainsKey(device.id) && writeTags.TryGetValue(device.id, out var tags_to_write))
                  {
                    tags_to_write.ForEach(t =>
                    {
                      if (t.Name == x.name)
                      {
                        input = t.Value;
                      }
                    });
                    tags_to_write.RemoveAll(t => t.Name == x.name);
                  }
                }
              }
              if (input != null)
              {
                try
                {
                  if (string.Compare(x.type, "int16", true) == 0 ||
                                    string.Compare(x.type, "uint16", true) == 0 ||
                                    string.Compare(x.type, "short", true) == 0 ||
                                    string.Compare(x.type, "ushort", true) == 0)
                  {
                    slave.Write(station + inputAdd, Convert.ToInt32(input) < 0 ? (ushort)Convert.ToInt16(input) : Convert.ToUInt16(input));

                  }
                  else if (string.Compare(x.type, "int32", true) == 0 || string.Compare(x.type, "uint32", true) == 0)
                  {
                    slave.Write(station + inputAdd, Convert.ToInt64(input) < 0 ? (uint)Convert.ToInt32(input) : Convert.ToUInt32(input));

                  }
                  else if (string.Compare(x.type, "real32", true) == 0 || string.Compare(x.type, "float", true) == 0)
                  {
                    slave.Write(station + inputAdd, Convert.ToSingle(input));

                  }
                  else if (string.Compare(x.type, "real64", true) == 0 || string.Compare(x.type, "double", true) == 0)
                  {
                    slave.Write(station + inputAdd, Convert.ToDouble(input));

                  }
                  else if (string.Compare(x.type, "string", true) == 0 || string.Compare(x.type, "str", true) == 0)
                  {
                    int length = input.ToString()!.Length;
                    string val = input.ToString()!;
                    for (int k = 0; k < length; k++)
                    {
                      char c = Convert.ToChar(val.Substring(k, 1));
                      // Same one-character-per-register layout as for holding registers, inside
                      // the input-register area.
                      slave.Write(station + ("x=4;" + (x.address + k + device.offset)), Convert.ToUInt16(c));
                    }
                  }
                }
                catch (Exception ex)
                {
                  status.LogException(ex, $"Function code: {numReg}, " + $"Tag: {x.name}");
                }
              }
            }
            break;
          case 0x05:
            // Single coil write. The exact address must match, since the frame's last two bytes
            // carry the value, not a count. The coil's value is then read from server memory and
            // published with tags.Set.
            if (x.addressEx == 0 && numAdd == (x.address + device.offset) && x.stationID == numSta)
            {
              try
              {
                string tagName = x.name;
                var output = slave.ReadCoil(address);
                var val = new TagData(tagName, DateTime.Now, output);
                tags.Set(val);
              }
              catch (Exception ex)
              {
                status.LogException(ex, $"Function code: {numReg}, " + $"Tag: {x.name}");
              }
            }
            break;
          case 0x06:
            // Single register write to holding registers. ReadModbusValue without simulation
            // returns the typed value as stored, or null for string and unknown types.
            if (x.addressEx == 4 && numAdd == (x.address + device.offset) && x.stationID == numSta)
            {
              try
              {
                string tagName = x.name;
                var output = ReadModbusValue(slave, address, x);
                var val = new TagData(tagName, DateTime.Now, output);
                tags.Set(val);
              }
              catch (Exception ex)
              {
                status.LogException(ex, $"Function code: {numReg}, " + $"Tag: {x.name}");
              }
            }
            break;
          case 0x0F:
            // Multiple coils: each tag in the range is read and published on its own.
            if (x.addressEx == 0 && (x.address <= (numAdd - device.offset + regCount) && x.address >= (numAdd - device.offset)) && x.stationID == numSta)
            {
              try
              {
                string tagName = x.name;
                var output = slave.ReadCoil(address);
                var val = new TagData(tagName, DateTime.Now, output);
                tags.Set(val);
              }
              catch (Exception ex)
              {
                status.LogException(ex, $"Function code: {numReg}, " + $"Tag: {x.name}");
              }
            }
            break;
          case 0x10:
            // Multiple registers: each matching holding-register tag is read with its configured
            // type and published.
            if (x.addressEx == 4 && (x.address <= (numAdd - device.offset + regCount) && x.address >= (numAdd - device.offset)) && x.stationID == numSta)
            {
              if (string.Compare(x.type, "int16", true) == 0 ||
                  string.Compare(x.type, "uint16", true) == 0 ||
                  string.Compare(x.type, "short", true) == 0 ||
                  string.Compare(x.type, "ushort", true) == 0)
              {
                var tagVal = slave.ReadInt16(address);
                try
                {
                  string tagName = x.name;
                  var output = tagVal.Content;
                  var val = new TagData(tagName, DateTime.Now, output);
                  tags.Set(val);
                }
                catch (Exception ex)
                {
                  status.LogException(ex, $"Function code: {numReg}, " + $"Tag: {x.name}");
                }
              }
              else if (string.Compare(x.type, "int32", true) == 0 || string.Compare(x.type, "uint32", true) == 0)
              {
                var tagVal = slave.ReadInt32(address);
                try
                {
                  string tagName = x.name;
                  var output = tagVal.Content;
                  var val = new TagData(tagName, DateTime.Now, output);
                  tags.Set(val);
                }
                catch (Exception ex)
                {
                  status.LogException(ex, $"Function code: {numReg}, " + $"Tag: {x.name}");
                }
              }
              else if (string.Compare(x.type, "real32", true) == 0 || string.Compare(x.type, "float", true) == 0)
              {
                var tagVal = slave.ReadFloat(address);
                try
                {
                  string tagName = x.name;
                  var output = tagVal.Content;
                  var val = new TagData(tagName, DateTime.Now, output);
                  tags.Set(val);
                }
                catch (Exception ex)
                {
                  status.LogException(ex, $"Function code: {numReg}, " + $"Tag: {x.name}");
                }
              }
              else if (string.Compare(x.type, "real64", true) == 0 || string.Compare(x.type, "double", true) == 0)
              {
                var tagVal = slave.ReadDouble(address);
                try
                {
                  string tagName = x.name;
                  var output = tagVal.Content;
                  var val = new TagData(tagName, DateTime.Now, output);
                  tags.Set(val);
                }
                catch (Exception ex)
                {
                  status.LogException(ex, $"Function code: {numReg}, " + $"Tag: {x.name}");
                }
              }
              else if (string.Compare(x.type, "string", true) == 0 || string.Compare(x.type, "str", true) == 0)
              {
                // Builds the string from regCount registers starting at the tag address, one
                // character each, so its length follows the request's count, not the tag's
                // configured length.
                string str2 = "";
                for (int k = 0; k < regCount; k++)
                {
                  str2 += Convert.ToChar(slave.ReadUInt16(station + (x.address + k + device.offset)).Content);
                }
                try
                {
                  string tagName = x.name;
                  var output = str2;
                  var val = new TagData(tagName, DateTime.Now, output);
                  tags.Set(val);
                }
                catch (Exception ex)
                {
                  status.LogException(ex, $"Function code: {numReg}, " + $"Tag: {x.name}");
                }
              }
            }
            break;
        }
      });
    }

    /// <summary>
    /// Reads a tag as its configured type. In simulation mode it adds 1, so an int16 holding 7
    /// yields 8; a short plus 1 is an int, so 32767 yields 32768, which the int16 write path then
    /// passes through ToUInt16. Returns null for string and unknown types.
    /// </summary>
    private object? ReadModbusValue(ModbusTcpServer slave, string address, ModbusSlaveConfigData x, bool simulation = false)
    {
      object? output = null;
      if (string.Compare(x.type, "int16", true) == 0 ||
                                string.Compare(x.type, "uint16", true) == 0 ||
                                string.Compare(x.type, "short", true) == 0 ||
                                string.Compare(x.type, "ushort", true) == 0)
      {
        var tagVal = slave.ReadInt16(address);
        output = simulation ? tagVal.Content + 1 : tagVal.Content;
      }
      else if (string.Compare(x.type, "int32", true) == 0 || string.Compare(x.type, "uint32", true) == 0)
      {
        var tagVal = slave.ReadInt32(address);
        output = simulation ? tagVal.Content + 1 : tagVal.Content;
      }
      else if (string.Compare(x.type, "real32", true) == 0 || string.Compare(x.type, "float", true) == 0)
      {
        var tagVal = slave.ReadFloat(address);
        output = simulation ? tagVal.Content + 1 : tagVal.Content;
      }
      else if (string.Compare(x.type, "real64", true) == 0 || string.Compare(x.type, "double", true) == 0)
      {
        var tagVal = slave.ReadDouble(address);
        output = simulation ? tagVal.Content + 1 : tagVal.Content;
      }
      return output;
    }
  }
}
