// Plain stand-in for IEC61850.Client of libiec61850's .NET API (not served): an IED connection that asks the stand-in IED
// (stubs/IEC61850Ied) for its data model {"LD/LN.DO.DA[FC]": value} over line-JSON on TCP and writes single attributes.
// Directories, structures and MMS variable names are worked out from that model here; data sets made by the client live
// in the connection, and an enabled report control block reports them (GI, data change, integrity period) from here.
using IEC61850.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Sockets;

namespace IEC61850.Client
{
    public enum IedConnectionState { IED_STATE_CLOSED, IED_STATE_CONNECTING, IED_STATE_CONNECTED, IED_STATE_CLOSING }
    public delegate void StateChangedHandler(IedConnection connection, IedConnectionState newState);
    public delegate void ReportHandler(Report report, object parameter);

    public class IedConnectionException : Exception
    {
        public IedConnectionException(string message) : base(message) { }
    }

    public class IedConnection
    {
        public StateChangedHandler StateChanged { get; set; }
        public uint ConnectTimeout { get; set; } = 10000;
        public int MaxPduSize { get; set; } = 65000;
        private TcpClient client;
        private StreamReader reader;
        private readonly object io = new();
        internal readonly Dictionary<string, List<string>> dataSets = new();

        public void Connect(string hostname, int tcpPort)
        {
            Close();
            StateChanged?.Invoke(this, IedConnectionState.IED_STATE_CONNECTING);
            try
            {
                client = new TcpClient();
                if (!client.ConnectAsync(hostname, tcpPort).Wait((int)ConnectTimeout)) throw new TimeoutException();
                reader = new StreamReader(client.GetStream());
            }
            catch (Exception e)
            {
                Abort();
                throw new IedConnectionException($"Connect to {hostname}:{tcpPort} failed: {e.GetBaseException().Message}");
            }
            StateChanged?.Invoke(this, IedConnectionState.IED_STATE_CONNECTED);
        }

        public void Abort()
        {
            Close();
            StateChanged?.Invoke(this, IedConnectionState.IED_STATE_CLOSED);
        }

        private void Close()
        {
            lock (io)
            {
                client?.Dispose();
                client = null;
            }
        }

        private JObject Request(object request)
        {
            string line;
            lock (io)
            {
                try
                {
                    var stream = client?.GetStream() ?? throw new IOException("not connected");
                    stream.Write(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request) + "\n"));
                    line = reader.ReadLine() ?? throw new IOException("connection closed");
                }
                catch (Exception e) when (e is IOException or SocketException or InvalidOperationException)
                {
                    client?.Dispose();
                    client = null;
                    line = null;
                }
            }
            if (line == null)
            {
                StateChanged?.Invoke(this, IedConnectionState.IED_STATE_CLOSED);
                throw new IedConnectionException("Connection lost");
            }
            var reply = JObject.Parse(line);
            if (reply["error"] != null) throw new IedConnectionException((string)reply["error"]);
            return reply;
        }

        // The IED's attributes in model order: (reference without FC, FC, value); report control blocks are FC RP/BR
        internal List<(string reference, string fc, JToken value)> Model() =>
            ((JObject)Request(new { op = "read" })["values"]).Properties().Select(p =>
            {
                var open = p.Name.LastIndexOf('[');
                return (p.Name[..open], p.Name[(open + 1)..^1], p.Value);
            }).ToList();

        private static bool IsRcb(string fc) => fc == "RP" || fc == "BR";

        // Names one level below `reference` ("LD/LN" or "LD/LN.DO..."), in model order
        private List<(string name, string fc)> Children(string reference, Func<string, bool> fcFilter) =>
            Model().Where(m => fcFilter(m.fc) && m.reference.StartsWith(reference + "."))
                .Select(m => (m.reference[(reference.Length + 1)..].Split('.')[0], m.fc)).Distinct().ToList();

        public List<string> GetServerDirectory(bool fromCache = false) =>
            Model().Select(m => m.reference.Split('/')[0]).Distinct().ToList();

        public List<string> GetLogicalDeviceDirectory(string logicalDeviceName) =>
            Model().Where(m => m.reference.StartsWith(logicalDeviceName + "/")).Select(m => m.reference.Split('/')[1].Split('.')[0]).Distinct().ToList();

        public List<string> GetLogicalNodeDirectory(string logicalNodeReference, ACSIClass acsiClass) => acsiClass switch
        {
            ACSIClass.ACSI_CLASS_DATA_OBJECT => Children(logicalNodeReference, fc => !IsRcb(fc)).Select(c => c.name).Distinct().ToList(),
            ACSIClass.ACSI_CLASS_URCB => Children(logicalNodeReference, fc => fc == "RP").Select(c => c.name).ToList(),
            ACSIClass.ACSI_CLASS_BRCB => Children(logicalNodeReference, fc => fc == "BR").Select(c => c.name).ToList(),
            ACSIClass.ACSI_CLASS_DATA_SET => dataSets.Keys.Where(k => k.StartsWith(logicalNodeReference + ".")).Select(k => k[(logicalNodeReference.Length + 1)..]).ToList(),
            _ => new List<string>()
        };

        public List<string> GetDataDirectoryFC(string dataReference) =>
            Children(dataReference, fc => !IsRcb(fc)).Select(c => $"{c.name}[{c.fc}]").ToList();

        public MmsVariableSpecification GetVariableSpecification(string objectReference, FunctionalConstraint fc)
        {
            var value = Value(Model(), objectReference, fc.ToString());
            if (value.GetType() == MmsType.MMS_DATA_ACCESS_ERROR) throw new IedConnectionException($"{objectReference}[{fc}] does not exist");
            return new MmsVariableSpecification(value.GetType());
        }

        public MmsValue ReadValue(string objectReference, FunctionalConstraint fc) => Value(Model(), objectReference, fc.ToString());

        // A leaf attribute's value, or a structure of the attributes below it
        internal static MmsValue Value(List<(string reference, string fc, JToken value)> model, string reference, string fc)
        {
            var leaf = model.FirstOrDefault(m => m.reference == reference && m.fc == fc);
            if (leaf.reference != null) return leaf.value.Type switch
            {
                JTokenType.Boolean => new MmsValue((bool)leaf.value),
                JTokenType.Integer => new MmsValue((long)leaf.value),
                JTokenType.Float => new MmsValue((double)leaf.value),
                _ => new MmsValue((string)leaf.value)
            };
            var children = model.Where(m => m.fc == fc && m.reference.StartsWith(reference + "."))
                .Select(m => m.reference[(reference.Length + 1)..].Split('.')[0]).Distinct().ToList();
            return children.Any()
                ? new MmsValue(MmsType.MMS_STRUCTURE, null, children.Select(c => Value(model, reference + "." + c, fc)).ToList())
                : new MmsValue(MmsType.MMS_DATA_ACCESS_ERROR, "object-non-existent");
        }

        public void WriteValue(string objectReference, FunctionalConstraint fc, MmsValue value) =>
            Request(new { op = "write", reference = $"{objectReference}[{fc}]", value = value.Value });

        public MmsConnection GetMmsConnection() => new(this);

        public void CreateDataSet(string dataSetReference, List<string> dataSetElements) => dataSets[dataSetReference] = dataSetElements.ToList();

        public List<string> GetDataSetDirectory(string dataSetReference) =>
            dataSets.TryGetValue(dataSetReference, out var members) ? members : throw new IedConnectionException($"Data set {dataSetReference} does not exist");

        public DataSet ReadDataSetValues(string dataSetReference, DataSet dataSet)
        {
            var model = Model();
            var values = GetDataSetDirectory(dataSetReference).Select(m => Value(model, ObjectReference.getElementName(m), ObjectReference.getFC(m).ToString())).ToList();
            return new DataSet(dataSetReference, new MmsValue(MmsType.MMS_ARRAY, null, values));
        }

        public ReportControlBlock GetReportControlBlock(string rcbReference) => new(this, rcbReference);
    }

    public class MmsConnection
    {
        private readonly IedConnection connection;
        internal MmsConnection(IedConnection connection) { this.connection = connection; }

        // MMS variable names "LN$FC$DO$DA..." in a domain (logical device)
        public MmsValue ReadMultipleVariables(string domainName, List<string> variables)
        {
            var model = connection.Model();
            return new MmsValue(MmsType.MMS_ARRAY, null, variables.Select(v =>
            {
                var parts = v.Split('$');
                return IedConnection.Value(model, $"{domainName}/{parts[0]}.{string.Join('.', parts.Skip(2))}", parts[1]);
            }).ToList());
        }
    }

    public class DataSet
    {
        private readonly string reference;
        private readonly MmsValue values;
        internal DataSet(string reference, MmsValue values) { this.reference = reference; this.values = values; }
        public string GetReference() => reference;
        public MmsValue GetValues() => values;
    }

    public class Report
    {
        private readonly string dataSetName;
        private readonly MmsValue values;
        private readonly ulong timestamp;
        internal Report(string dataSetName, MmsValue values, ulong timestamp) { this.dataSetName = dataSetName; this.values = values; this.timestamp = timestamp; }
        public MmsValue GetDataSetValues() => values;
        public string GetDataSetName() => dataSetName;
        public ulong GetTimestamp() => timestamp;
    }

    public class ReportControlBlock
    {
        private readonly IedConnection connection;
        private readonly string reference;
        private ReportHandler handler;
        private object parameter;
        private string dataSetReference;
        private TriggerOptions trgOps;
        private bool gi, rptEna, running;
        private uint intgPd;

        internal ReportControlBlock(IedConnection connection, string reference) { this.connection = connection; this.reference = reference; }

        // "LD/LN.RP.name" must be a report control block of the IED
        public void GetRCBValues()
        {
            var parts = reference.Split('.');
            if (!connection.Model().Any(m => m.reference == $"{parts[0]}.{parts[2]}" && m.fc == parts[1]))
                throw new IedConnectionException($"Report control block {reference} does not exist");
        }

        public void InstallReportHandler(ReportHandler reportHandler, object parameter) { handler = reportHandler; this.parameter = parameter; }
        public void SetDataSetReference(string dataSetReference) => this.dataSetReference = dataSetReference;
        public void SetTrgOps(TriggerOptions trgOps) => this.trgOps = trgOps;
        public void SetGI(bool gi) => this.gi = gi;
        public void SetIntgPd(uint intgPd) => this.intgPd = intgPd;
        public void SetRptEna(bool rptEna) => this.rptEna = rptEna;

        public void SetRCBValues()
        {
            connection.GetDataSetDirectory(dataSetReference);
            if (!rptEna || running) return;
            running = true;
            Task.Run(async () =>
            {
                string last = null;
                var integrity = DateTime.UtcNow.AddMilliseconds(intgPd);
                try
                {
                    while (rptEna)
                    {
                        var values = connection.ReadDataSetValues(dataSetReference, null).GetValues();
                        var now = JsonConvert.SerializeObject(values.Cast<MmsValue>().Select(v => v.ToString()));
                        var due = intgPd > 0 && DateTime.UtcNow >= integrity;
                        if (gi && trgOps.HasFlag(TriggerOptions.GI) || due || last != null && now != last && (trgOps & (TriggerOptions.DATA_CHANGED | TriggerOptions.DATA_UPDATE)) != 0)
                        {
                            handler?.Invoke(new Report(dataSetReference, values, (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), parameter);
                            gi = false;
                            if (due) integrity = DateTime.UtcNow.AddMilliseconds(intgPd);
                        }
                        last = now;
                        await Task.Delay(200);
                    }
                }
                catch (IedConnectionException) { }
                running = false;
            });
        }
    }
}
