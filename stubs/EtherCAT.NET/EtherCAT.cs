// Plain stand-in for EtherCAT.NET (SOEM master on a raw network interface, not served): the interface name is the path of
// a JSON file [{"name": "EL3202", "sdo": {"0x6000:1": "hex bytes", ...}}, ...] listing the slaves in bus order and their
// CoE object dictionaries. SDO reads come from that file, SDO writes go back into it; no frames, PDOs or states.
// As with the library, a disposed master's context is freed: Configure and SDO calls on it throw ObjectDisposedException.
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EtherCAT.NET.Definitions;
using EtherCAT.NET.Infrastructure;
using EtherCAT.NET.Extensions;

namespace EtherCAT.NET
{
    public class EcSettings
    {
        public uint CycleFrequency { get; }
        public string EsiDirectoryPath { get; }
        public string InterfaceName { get; }

        public EcSettings(uint cycleFrequency, string esiDirectoryPath, string interfaceName)
        {
            CycleFrequency = cycleFrequency;
            EsiDirectoryPath = esiDirectoryPath;
            InterfaceName = interfaceName;
        }
    }

    public class EcMaster : IDisposable
    {
        // Contexts stand for SOEM's context pointers: 1-based index into the interfaces opened
        internal static readonly List<string> Interfaces = new();
        public IntPtr Context { get; }
        private readonly ILogger logger;

        public EcMaster(EcSettings settings, ILogger logger)
        {
            this.logger = logger;
            lock (Interfaces)
            {
                Interfaces.Add(settings.InterfaceName);
                Context = Interfaces.Count;
            }
        }

        // Checks the bus against the expected slave and those below it (name at each station address).
        public void Configure(SlaveInfo rootSlave)
        {
            var name = EcUtilities.Interface(Context);
            if (!File.Exists(name)) throw new IOException($"Network interface {name} not found");
            var actual = EcUtilities.ScanDevices(name).Descendants().ToList();
            foreach (var slave in new[] { rootSlave }.Concat(rootSlave.Descendants()).Where(x => x.Parent != null))
                if (!actual.Any(x => x.Csa == slave.Csa && x.Name == slave.Name))
                    throw new Exception($"Configure: slave {slave.Name} (0x{slave.Csa:X4}) not found on {name}");
            logger.LogInformation("Configured {slave} on {name}", rootSlave.Name, name);
        }

        public void Dispose()
        {
            lock (Interfaces) Interfaces[(int)Context - 1] = null;
        }
    }

    public static class EcUtilities
    {
        internal static string Interface(IntPtr context)
        {
            lock (EcMaster.Interfaces) return EcMaster.Interfaces[(int)context - 1] ?? throw new ObjectDisposedException(nameof(EcMaster), $"EtherCAT context {context} was freed");
        }

        private static JArray Bus(string interfaceName)
        {
            lock (EcMaster.Interfaces) return JArray.Parse(File.ReadAllText(interfaceName));
        }

        public static SlaveInfo ScanDevices(string interfaceName, SlaveInfo referenceRootSlave = null)
        {
            if (!File.Exists(interfaceName)) throw new IOException($"Network interface {interfaceName} not found");
            var root = new SlaveInfo();
            var csa = 0x1000;
            foreach (var slave in Bus(interfaceName))
                root.Children.Add(new SlaveInfo { Csa = (ushort)csa++, Parent = root, Name = (string)slave["name"] });
            return root;
        }

        public static void CreateDynamicData(string esiDirectoryPath, SlaveInfo slave)
        {
            slave.DynamicData = new SlaveInfoDynamicData { Name = slave.Name };
        }

        private static JObject Sdo(JArray bus, ushort slaveIndex)
        {
            if (slaveIndex < 1 || slaveIndex > bus.Count) throw new Exception($"SDO: slave {slaveIndex} not found");
            return (JObject)(bus[slaveIndex - 1]["sdo"] ??= new JObject());
        }

        private static string Key(ushort sdoIndex, byte sdoSubIndex) => $"0x{sdoIndex:X4}:{sdoSubIndex}";

        public static void SdoRead(IntPtr context, ushort slaveIndex, ushort sdoIndex, byte sdoSubIndex, ref byte[] dataset)
        {
            var value = (string)Sdo(Bus(Interface(context)), slaveIndex)[Key(sdoIndex, sdoSubIndex)]
                ?? throw new Exception($"SDO abort: object {Key(sdoIndex, sdoSubIndex)} does not exist in slave {slaveIndex}");
            var data = Convert.FromHexString(value);
            Array.Clear(dataset);
            Array.Copy(data, dataset, Math.Min(data.Length, dataset.Length));
        }

        public static void SdoWrite(IntPtr context, ushort slaveIndex, ushort sdoIndex, byte sdoSubIndex, IEnumerable<object> dataset)
        {
            var data = dataset.SelectMany(v => v is byte[] b ? b : v switch
            {
                bool x => BitConverter.GetBytes(x), byte x => new[] { x }, short x => BitConverter.GetBytes(x), ushort x => BitConverter.GetBytes(x),
                int x => BitConverter.GetBytes(x), uint x => BitConverter.GetBytes(x), long x => BitConverter.GetBytes(x),
                ulong x => BitConverter.GetBytes(x), float x => BitConverter.GetBytes(x), double x => BitConverter.GetBytes(x),
                _ => throw new ArgumentException($"SDO: cannot write {v?.GetType()}")
            }).ToArray();
            lock (EcMaster.Interfaces)
            {
                var name = Interface(context);
                var bus = Bus(name);
                Sdo(bus, slaveIndex)[Key(sdoIndex, sdoSubIndex)] = Convert.ToHexString(data);
                File.WriteAllText(name, bus.ToString(Formatting.Indented));
            }
        }
    }
}

namespace EtherCAT.NET.Infrastructure
{
    public class SlaveInfo
    {
        public ushort Csa { get; set; }
        public string Name { get; set; }
        public SlaveInfo Parent { get; set; }
        public List<SlaveInfo> Children { get; } = new();
        public SlaveInfoDynamicData DynamicData { get; set; }
    }
}

namespace EtherCAT.NET.Extensions
{
    public static class SlaveInfoExtensions
    {
        // Every slave below this one, depth first in bus order
        public static IEnumerable<SlaveInfo> Descendants(this SlaveInfo slave) =>
            slave.Children.SelectMany(c => new[] { c }.Concat(c.Descendants()));
    }
}

namespace EtherCAT.NET.Definitions
{
    // What the slave's ESI description gives it (the stand-in: its name on the bus)
    public class SlaveInfoDynamicData
    {
        public string Name { get; set; }
    }
}
