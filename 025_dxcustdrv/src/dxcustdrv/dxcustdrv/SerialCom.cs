/*
 * Runs a serial-port driver that reads text lines from configured ports and publishes the matching
 * parts as tags. StartTask builds a port from each task's settings, opens it and records it in
 * portList under the task id. It then hands the port to IOBuilder, which gives TriggerTask an
 * action that calls Read repeatedly. Read takes at most one line per call and tests that same line
 * against every data row of the task. StopDevices first unregisters every task's trigger, then
 * closes each port recorded in portList.
 */
using TORDEVAN;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace dxserial;

public class SerialCom : DXDriver<SerialComConfig, SerialComConfigTask, SerialComConfigJson, SerialComConfigTaskJson>
{
    protected override ModuleType DEFAULT_MODULETYPE => ModuleType.TORDEVAN;
    protected override string DEFAULT_ADDINNAME => "TORDEVAN Customized Driver";
    /// <summary>
    /// Header row for the data CSV; the Bgn, packet, End and EOL columns feed the per-row matching
    /// in Read.
    /// </summary>
    protected override string CSV_DEFAULT_CONTENT => "disable,name,Bgn,packet,End,EOL,description,scale\n";
    /// <summary>
    /// Ports that opened successfully, keyed by task id; StartTask adds to it and StopDevices
    /// closes what it holds.
    /// </summary>
    private ConcurrentDictionary<string, SerialPort> portList = new();

    public SerialCom(CommandLineOption _cmdline, ILogger<SerialCom> _logger, IHostApplicationLifetime _appLifetime) :
        base(_cmdline, _logger, _appLifetime)
    {

    }

    protected override void IOBuilder(dynamic client, SerialComConfigTask task, CancellationToken token)
    {
        SerialPort serialPort = (SerialPort)client;
        // The action keeps calling Read while it returns true, which happens only when a line was
        // read and more bytes are already waiting, so queued lines are drained in one run.
        TriggerTask(task, token, () => { while (Read(serialPort, task)) { } });
    }
    protected override bool StartTask(SerialComConfigTask task, CancellationToken token)
    {
        // The port is built before the try block, so its name is available when an exception from
        // Open is logged.
        var p = InitializePort(task);
        try
        {
            p.Open();
            if (p.IsOpen)
            {
                // If a second task has the same id, TryAdd keeps the earlier entry and this port
                // is not recorded for closing.
                portList.TryAdd(task.id!, p);
                IOBuilder(p, task, token);
            }
        }
        catch (Exception ex)
        {
            this.status.LogException(ex, "Port name: " + p.PortName);
        }
        // True is returned even when opening failed; such a port is never added to portList.
        return true;
    }
    protected override void StopDevices()
    {
        // Each unregister has its own try, so one failing trigger does not stop the rest or skip
        // closing the ports.
        this.config.task.ForEach(p =>
        {
            try
            {
                p.triggerObj.Unregister();
            }
            catch (Exception ex)
            {
                this.status.LogException(ex);
            }
        });

        this.status.LogInformation("Stopping and closing serial port communication(s)...");
        if (portList.Any())
        {
            foreach (var task in portList)
            {
                try
                {
                    if (task.Value.IsOpen)
                        task.Value.Close();
                }
                catch (Exception ex)
                {
                    this.status.LogException(ex, "Port name: " + task.Value.PortName);
                }
            }
        }
    }

    /// <summary>
    /// With a null task, the port keeps SerialPort's own defaults. A blank url is written back into
    /// the task as COM1. A null or negative baud rate or data-bit count becomes 9600 or 8, but zero
    /// passes through unchanged.
    /// </summary>
    public static SerialPort InitializePort(SerialComConfigTask? port)
    {
        SerialPort p;
        if (port is not null)
        {
            if (String.IsNullOrWhiteSpace(port.url))
                port.url = "COM1";
            int baud = port.baudRate < 0 || port.baudRate is null ? 9600 : Convert.ToInt32(port.baudRate);
            int dataBit = port.dataBit < 0 || port.dataBit is null ? 8 : Convert.ToInt32(port.dataBit);

            Parity enumPty;
            // Parity is matched case-insensitively by its initial or full name, so "E" and "even"
            // both give Parity.Even; null or unknown text falls back to None.
            if (string.Compare(port.parity, "n", true) == 0 || string.Compare(port.parity, "none", true) == 0)
                enumPty = Parity.None;
            else if (string.Compare(port.parity, "o", true) == 0 || string.Compare(port.parity, "odd", true) == 0)
                enumPty = Parity.Odd;
            else if (string.Compare(port.parity, "e", true) == 0 || string.Compare(port.parity, "even", true) == 0)
                enumPty = Parity.Even;
            else if (string.Compare(port.parity, "s", true) == 0 || string.Compare(port.parity, "space", true) == 0)
                enumPty = Parity.Space;
            else if (string.Compare(port.parity, "m", true) == 0 || string.Compare(port.parity, "mark", true) == 0)
                enumPty = Parity.Mark;
            else
                enumPty = Parity.None;

            StopBits enumStop;
            // Stop bits 1 and 2 map directly. Both 1.5 and 3 select OnePointFive, since 3 is that
            // enum member's numeric value. Any other value, including 0, becomes One.
            switch (port.stopBit)
            {
                case 1d:
                    enumStop = StopBits.One;
                    break;
                case 2d:
                    enumStop = StopBits.Two;
                    break;
                case 1.5d:
                case 3d:
                    enumStop = StopBits.OnePointFive;
                    break;
                default:
                    enumStop = StopBits.One;
                    break;
            }
            p = new SerialPort(port.url, baud, enumPty, dataBit, enumStop);
        }
        else
        {
            p = new SerialPort();
        }
        return p;
    }

    private bool Read(SerialPort serialPort, SerialComConfigTask port)
    {
        // val holds the single line read in this call. The first row that finds bytes waiting
        // reads it, and every later row reuses it instead of reading again.
        string val = null;
        port.dataVal.ForEach(t =>
        {
            try
            {
                // A row is skipped while nothing has been read and the input buffer is empty, so
                // rows never block waiting for data.
                if (val != null || serialPort.BytesToRead > 0)
                {
                    // The 3-second timeout applies only to the ReadLine below and is reset to
                    // infinite right after. A timeout throws, and the catch then discards the
                    // buffer and leaves val null.
                    serialPort.ReadTimeout = 3000;
                    if (!string.IsNullOrWhiteSpace(t.EOL))
                    {
                        // "CRLF" in any case selects Environment.NewLine. Other text is used
                        // literally as the line terminator, and a blank EOL leaves the port's
                        // previous NewLine in place.
                        if (t.EOL.Equals("CRLF", StringComparison.InvariantCultureIgnoreCase))
                            serialPort.NewLine = Environment.NewLine;
                        else
                            serialPort.NewLine = t.EOL;
                    }
                    var readData = string.Empty;
                    if (String.IsNullOrWhiteSpace(t.packet))
                    {
                        val ??= serialPort.ReadLine();
                        serialPort.ReadTimeout = SerialPort.InfiniteTimeout;
                        // With only one of Bgn or End set, the missing one is treated as empty,
                        // which always matches. For example, Bgn "$" and End "#" accept "$12.5#".
                        if (!string.IsNullOrWhiteSpace(t.Bgn) || !String.IsNullOrWhiteSpace(t.End))
                        {
                            if (val.StartsWith(t.Bgn ?? string.Empty) && val.EndsWith(t.End ?? string.Empty))
                            {
                                readData = val;
                                this.SetTag(new TagData(t.name, DateTime.Now, readData), uniqueTaskId: port.uniqueTaskId);
                                this.status.LogInformation("--- TORDEVAN Customized Driver: Data Received. --- Value: " + readData);
                            }
                        }
                        else
                        {
                            readData = val;
                            this.tags.Set(new TagData(t.name, DateTime.Now, readData));
                            this.status.LogInformation("--- TORDEVAN Customized Driver: Data Received. --- Value: " + readData);
                        }
                    }
                    else
                    {
                        val ??= serialPort.ReadLine();
                        serialPort.ReadTimeout = SerialPort.InfiniteTimeout;
                        if (!string.IsNullOrWhiteSpace(t.Bgn) || !String.IsNullOrWhiteSpace(t.End))
                        {
                            if (val.StartsWith(t.Bgn ?? string.Empty) && val.EndsWith(t.End ?? string.Empty))
                            {
                                // Captures.Count is 0 on a failed match, so a tag is set only on
                                // success. It takes the matched text only: packet \d+\.\d+ on
                                // "$12.5#" yields "12.5".
                                var m = Regex.Match(val, t.packet);
                                if (m.Captures.Count > 0)
                                {
                                    readData = m.Value;
                                    this.SetTag(new TagData(t.name, DateTime.Now, readData), uniqueTaskId: port.uniqueTaskId);
                                    this.status.LogInformation("--- TORDEVAN Customized Driver: Data Received. --- Value: " + readData);
                                }
                            }
                        }
                        else
                        {
                            var m = Regex.Match(val, t.packet);
                            if (m.Captures.Count > 0)
                            {
                                readData = m.Value;
                                this.SetTag(new TagData(t.name, DateTime.Now, readData), uniqueTaskId: port.uniqueTaskId);
                                this.status.LogInformation("--- TORDEVAN Customized Driver: Data Received. --- Value: " + readData);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.status.LogException(ex, "Port name: " + serialPort.PortName + ", Tag: " + t.name);
                // Dropping the rest of the input after an error means the remaining rows see only
                // the line already in val, if any.
                serialPort.DiscardInBuffer();
            }
        });
        // Returns false when no line was read or the buffer is now empty, which ends IOBuilder's
        // loop.
        return val != null && serialPort.BytesToRead > 0;
    }
}
