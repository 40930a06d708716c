// HslCommunication replacement: Allen-Bradley SLC 500 / MicroLogix / PLC-5 data-table access by PCCC typed logical
// read (0x0F/0xA2), write (0x0F/0xAA) and masked bit write (0x0F/0xAB); addresses "N7:0", "F8:1", "B3:0/5", "ST9:0",
// "L10:2", "S:1", "I:0", "O:0/3". AllenBradleySLCNet carries PCCC over EtherNet/IP (Execute PCCC, class 0x67),
// AllenBradleyDF1Serial over a serial line (DF1 full duplex, BCC). Values little-endian; ST strings swap each byte pair.
using System.Buffers.Binary;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using HslCommunication.Core.Device;

namespace HslCommunication.Profinet.AllenBradley
{
    public abstract class AllenBradleyPcccDevice
    {
        private readonly object sync = new object();
        private ushort tns;

        public int ReceiveTimeOut { get; set; } = 5000;

        // Sends CMD 0x0F with its transaction number and function + data; returns the reply data (after CMD STS TNS).
        protected abstract byte[] Execute(byte[] command);

        // (file type, file number, element, bit)
        internal static (byte type, int file, int element, int bit) Parse(string address)
        {
            var m = Regex.Match(address.Trim().ToUpper(), @"^(ST|[NFBSIOALTCR])(\d*):(\d+)(?:[/.](\d+))?$");
            if (!m.Success) throw new FormatException($"'{address}' is not a PCCC data-table address.");
            var (type, file) = m.Groups[1].Value switch
            {
                "O" => (0x82, 0), "I" => (0x83, 1), "S" => (0x84, 2), "B" => (0x85, 3), "T" => (0x86, 4), "C" => (0x87, 5),
                "R" => (0x88, 6), "N" => (0x89, 7), "F" => (0x8A, 8), "ST" => (0x8D, 9), "A" => (0x8E, 10), _ => (0x91, 10)
            };
            if (m.Groups[2].Value != "") file = int.Parse(m.Groups[2].Value);
            return ((byte)type, file, int.Parse(m.Groups[3].Value), m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : -1);
        }

        private static IEnumerable<byte> Number(int n) => n < 255 ? new[] { (byte)n } : new byte[] { 0xFF, (byte)n, (byte)(n >> 8) };

        private byte[] Request(byte function, byte size, string address, byte[] data)
        {
            var a = Parse(address);
            var f = new List<byte> { 0x0F, 0, (byte)++tns, (byte)(tns >> 8), function, size };
            f.AddRange(Number(a.file)); f.Add(a.type); f.AddRange(Number(a.element)); f.Add(0);
            f.AddRange(data);
            return Execute(f.ToArray());
        }

        protected OperateResult<T> Run<T>(Func<T> request)
        {
            if (Authorization.Expired) return new OperateResult<T>(Authorization.ExpiredMessage);
            lock (sync)
            {
                try { return OperateResult<T>.Ok(request()); }
                catch (FormatException ex) { return new OperateResult<T>(10000, ex.Message); }
                catch (PlcException ex) { return new OperateResult<T>(ex.Code, ex.Message); }
                catch (Exception ex) { Drop(); return new OperateResult<T>(ex.Message); }
            }
        }

        // Closes a broken connection so the next request opens it again.
        protected abstract void Drop();

        // Checks a reply's status byte (STS, and EXT STS when STS is 0xF0).
        protected static byte[] Checked(byte[] reply)
        {
            if (reply[1] != 0) throw new PlcException(reply[1], $"PCCC status 0x{reply[1]:X2}" + (reply[1] == 0xF0 ? $" ext 0x{reply[4]:X2}" : ""));
            return reply[4..];
        }

        public OperateResult<byte[]> Read(string address, ushort length) => Run(() => Request(0xA2, (byte)length, address, Array.Empty<byte>()));
        public OperateResult Write(string address, byte[] value) => Run(() => Request(0xAA, (byte)value.Length, address, value));

        private OperateResult<T> Read<T>(string address, int size, Func<byte[], T> convert)
        {
            var r = Read(address, (ushort)size);
            return r.IsSuccess ? OperateResult<T>.Ok(convert(r.Content)) : OperateResult<T>.From(r);
        }

        public OperateResult<bool> ReadBool(string address)
        {
            int bit = Parse(address).bit;
            return Read(address, 2, b => (BinaryPrimitives.ReadUInt16LittleEndian(b) >> Math.Max(bit, 0) & 1) == 1);
        }

        public OperateResult<short> ReadInt16(string address) => Read(address, 2, b => BitConverter.ToInt16(b));
        public OperateResult<ushort> ReadUInt16(string address) => Read(address, 2, b => BitConverter.ToUInt16(b));
        public OperateResult<int> ReadInt32(string address) => Read(address, 4, b => BitConverter.ToInt32(b));
        public OperateResult<uint> ReadUInt32(string address) => Read(address, 4, b => BitConverter.ToUInt32(b));
        public OperateResult<long> ReadInt64(string address) => Read(address, 8, b => BitConverter.ToInt64(b));
        public OperateResult<ulong> ReadUInt64(string address) => Read(address, 8, b => BitConverter.ToUInt64(b));
        public OperateResult<float> ReadFloat(string address) => Read(address, 4, b => BitConverter.ToSingle(b));
        public OperateResult<double> ReadDouble(string address) => Read(address, 8, b => BitConverter.ToDouble(b));

        private static byte[] Swap(byte[] b)
        {
            var r = (byte[])b.Clone();
            for (int i = 0; i + 1 < r.Length; i += 2) (r[i], r[i + 1]) = (r[i + 1], r[i]);
            return r;
        }

        // An ST element (length word, then 82 characters in swapped pairs), else `length` bytes of text.
        public OperateResult<string> ReadString(string address, ushort length)
        {
            if (Parse(address).type != 0x8D) return Read(address, length, b => Encoding.ASCII.GetString(b).TrimEnd('\0'));
            return Read(address, 84, b => Encoding.ASCII.GetString(Swap(b[2..]), 0, Math.Min((int)BitConverter.ToUInt16(b), 82)));
        }

        public Task<OperateResult<bool>> ReadBoolAsync(string address) => Task.Run(() => ReadBool(address));
        public Task<OperateResult<short>> ReadInt16Async(string address) => Task.Run(() => ReadInt16(address));
        public Task<OperateResult<ushort>> ReadUInt16Async(string address) => Task.Run(() => ReadUInt16(address));
        public Task<OperateResult<int>> ReadInt32Async(string address) => Task.Run(() => ReadInt32(address));
        public Task<OperateResult<uint>> ReadUInt32Async(string address) => Task.Run(() => ReadUInt32(address));
        public Task<OperateResult<long>> ReadInt64Async(string address) => Task.Run(() => ReadInt64(address));
        public Task<OperateResult<ulong>> ReadUInt64Async(string address) => Task.Run(() => ReadUInt64(address));
        public Task<OperateResult<float>> ReadFloatAsync(string address) => Task.Run(() => ReadFloat(address));
        public Task<OperateResult<double>> ReadDoubleAsync(string address) => Task.Run(() => ReadDouble(address));
        public Task<OperateResult<string>> ReadStringAsync(string address, ushort length) => Task.Run(() => ReadString(address, length));

        // A bit address ("B3:0/5") sets one bit by masked write; a word address the whole word (0 or 1).
        public OperateResult Write(string address, bool value)
        {
            int bit = Parse(address).bit;
            if (bit < 0) return Write(address, (short)(value ? 1 : 0));
            ushort mask = (ushort)(1 << bit);
            return Run(() => Request(0xAB, 2, address, new[] { (byte)mask, (byte)(mask >> 8), (byte)(value ? mask : 0), (byte)((value ? mask : 0) >> 8) }));
        }

        public OperateResult Write(string address, short value) => Write(address, BitConverter.GetBytes(value));
        public OperateResult Write(string address, ushort value) => Write(address, BitConverter.GetBytes(value));
        public OperateResult Write(string address, int value) => Write(address, BitConverter.GetBytes(value));
        public OperateResult Write(string address, uint value) => Write(address, BitConverter.GetBytes(value));
        public OperateResult Write(string address, long value) => Write(address, BitConverter.GetBytes(value));
        public OperateResult Write(string address, ulong value) => Write(address, BitConverter.GetBytes(value));
        public OperateResult Write(string address, float value) => Write(address, BitConverter.GetBytes(value));
        public OperateResult Write(string address, double value) => Write(address, BitConverter.GetBytes(value));

        // An ST element: the length word, then the characters in swapped pairs.
        public OperateResult Write(string address, string value)
        {
            var s = Encoding.ASCII.GetBytes(value ?? "");
            var b = new byte[2 + (s.Length + 1) / 2 * 2];
            BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)s.Length);
            s.CopyTo(b, 2);
            return Write(address, Swap(b[2..]).Prepend(b[1]).Prepend(b[0]).ToArray());
        }
    }

    public class AllenBradleySLCNet : AllenBradleyPcccDevice
    {
        private readonly string host;
        private readonly int port;
        private NetworkStream stream;
        private uint session;

        public AllenBradleySLCNet(string ipAddress, int port = 44818) { host = ipAddress; this.port = port; }

        private byte[] Command(ushort command, byte[] data)
        {
            stream.Write(Eip.Frame(command, session, data));
            var head = new byte[24];
            stream.ReadExactly(head);
            var body = new byte[BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(2))];
            stream.ReadExactly(body);
            uint status = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(8));
            if (status != 0) throw new PlcException((int)status, $"EtherNet/IP encapsulation status 0x{status:X}");
            session = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4));
            return body;
        }

        public OperateResult ConnectServer() => Run(() => { Drop(); Open(); return true; });
        public OperateResult ConnectClose() { Drop(); return OperateResult.Ok(); }

        private void Open()
        {
            var c = new TcpClient();
            c.ConnectAsync(host, port).WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();
            stream = c.GetStream();
            stream.ReadTimeout = ReceiveTimeOut;
            session = 0;
            Command(0x65, new byte[] { 1, 0, 0, 0 });
        }

        protected override void Drop()
        {
            stream?.Socket.Dispose();
            stream = null;
        }

        // Execute PCCC (0x4B) on the PCCC object (class 0x67, instance 1), with a 7-byte requestor ID.
        protected override byte[] Execute(byte[] command)
        {
            if (stream == null) Open();
            var request = Eip.Request(0x4B, new byte[] { 0x20, 0x67, 0x24, 0x01 }, new byte[] { 7, 0x4D, 0, 1, 0, 0, 0 }.Concat(command).ToArray());
            return Checked(Eip.CipReply(Command(0x6F, Eip.RRData(request)))[7..]);
        }
    }

    public class AllenBradleyDF1Serial : AllenBradleyPcccDevice
    {
        private const byte DLE = 0x10, STX = 0x02, ETX = 0x03, ACK = 0x06;
        private SerialPort port;

        public byte Station { get; set; }

        public void SerialPortInni(string portName) => port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One);

        public OperateResult Open() => Run(() => { port.ReadTimeout = ReceiveTimeOut; port.Open(); return true; });
        public void Close() => port?.Close();
        protected override void Drop() { }

        // DLE STX, DST SRC + the command (each DLE doubled), DLE ETX, BCC (two's complement of the byte sum).
        private void SendFrame(byte[] body)
        {
            var f = new List<byte> { DLE, STX };
            foreach (var b in body) { f.Add(b); if (b == DLE) f.Add(DLE); }
            f.Add(DLE); f.Add(ETX); f.Add((byte)-body.Sum(b => b));
            port.Write(f.ToArray(), 0, f.Count);
        }

        private byte[] ReceiveFrame()
        {
            while (!(port.ReadByte() == DLE && port.ReadByte() == STX)) { }
            var body = new List<byte>();
            while (true)
            {
                int b = port.ReadByte();
                if (b == DLE && (b = port.ReadByte()) == ETX) break;
                body.Add((byte)b);
            }
            if ((byte)(body.Sum(x => x) + port.ReadByte()) != 0) throw new IOException("DF1 BCC mismatch");
            port.Write(new[] { DLE, ACK }, 0, 2);
            return body.ToArray();
        }

        protected override byte[] Execute(byte[] command)
        {
            SendFrame(new byte[] { Station, 0 }.Concat(command).ToArray());
            if (port.ReadByte() != DLE || port.ReadByte() != ACK) throw new IOException("DF1 frame not acknowledged");
            return Checked(ReceiveFrame()[2..]);
        }
    }
}
