// HslCommunication replacement: Modbus client requests (read coils/discretes/registers, write coils/registers),
// addresses like "format=CDAB;s=2;x=4;100" (byte order, station, function code, 0-based address); the transport
// (TCP, UDP, RTU over TCP, serial RTU) is left to the subclasses.
using System.Buffers.Binary;
using System.Text;
using HslCommunication.Core;
using HslCommunication.LogNet;

namespace HslCommunication.ModBus
{
    public abstract class ModbusClientBase : IModbus
    {
        private readonly object sync = new object();

        protected byte Station { get; set; } = 1;
        public ILogNet LogNet { get; set; }
        public bool IsStringReverse { get; set; }

        // Sends one PDU to the station and returns the response PDU (function code first).
        protected abstract byte[] Exchange(byte station, byte[] pdu);
        // Drops the connection after a failed exchange, so that the next request starts clean.
        protected abstract void Reset();

        protected void Log(string direction, byte[] frame) => LogNet?.WriteDebug(GetType().Name, $"{direction} : {BitConverter.ToString(frame).Replace('-', ' ')}");

        private (byte station, byte fc, DataFormat format, ushort address) Parse(string address, byte fc)
        {
            byte station = Station;
            var format = DataFormat.ABCD;
            ushort addr = 0;
            foreach (var part in address.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (part.StartsWith("s=")) station = byte.Parse(part[2..]);
                else if (part.StartsWith("x=")) fc = byte.Parse(part[2..]);
                else if (part.StartsWith("format=")) format = Enum.Parse<DataFormat>(part[7..], true);
                else addr = ushort.Parse(part);
            }
            return (station, fc, format, addr);
        }

        private OperateResult<byte[]> Request(byte station, byte[] pdu)
        {
            if (Authorization.Expired) return new OperateResult<byte[]>(Authorization.ExpiredMessage);
            byte[] resp;
            lock (sync)
            {
                try { resp = Exchange(station, pdu); }
                catch (Exception ex)
                {
                    Reset();
                    return new OperateResult<byte[]>(ex.Message);
                }
            }
            if (resp[0] == (pdu[0] | 0x80)) return new OperateResult<byte[]>(resp[1], $"Modbus exception {resp[1]} on function {pdu[0]}");
            if (resp[0] != pdu[0]) return new OperateResult<byte[]>($"Response function {resp[0]} does not answer request function {pdu[0]}");
            return OperateResult<byte[]>.Ok(resp);
        }

        private static byte[] Pdu(byte fc, ushort address, ushort value, byte[] data = null)
        {
            var pdu = new byte[data == null ? 5 : 6 + data.Length];
            pdu[0] = fc;
            BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(1), address);
            BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(3), value);
            if (data != null) { pdu[5] = (byte)data.Length; data.CopyTo(pdu, 6); }
            return pdu;
        }

        private OperateResult<bool[]> ReadBits(string address, ushort length, byte fc)
        {
            var a = Parse(address, fc);
            var r = Request(a.station, Pdu(a.fc, a.address, length));
            if (!r.IsSuccess) return OperateResult<bool[]>.From(r);
            return OperateResult<bool[]>.Ok(Enumerable.Range(0, length).Select(i => (r.Content[2 + i / 8] >> (i % 8) & 1) == 1).ToArray());
        }

        public OperateResult<bool[]> ReadCoil(string address, ushort length) => ReadBits(address, length, 1);
        public OperateResult<bool[]> ReadDiscrete(string address, ushort length) => ReadBits(address, length, 2);
        public Task<OperateResult<bool[]>> ReadCoilAsync(string address, ushort length) => Task.Run(() => ReadCoil(address, length));
        public Task<OperateResult<bool[]>> ReadDiscreteAsync(string address, ushort length) => Task.Run(() => ReadDiscrete(address, length));

        // Reads `count` registers from holding (function 3, default) or input registers (x=4), at most 120 per request.
        private OperateResult<byte[]> ReadRegisters((byte station, byte fc, DataFormat format, ushort address) a, int count)
        {
            var bytes = new List<byte>();
            for (int done = 0; done < count; done += 120)
            {
                ushort n = (ushort)Math.Min(120, count - done);
                var r = Request(a.station, Pdu(a.fc, (ushort)(a.address + done), n));
                if (!r.IsSuccess) return r;
                bytes.AddRange(r.Content.Skip(2).Take(n * 2));
            }
            return OperateResult<byte[]>.Ok(bytes.ToArray());
        }

        private OperateResult<T[]> ReadValues<T>(string address, ushort length, int size, Func<byte[], T> convert)
        {
            var a = Parse(address, 3);
            var r = ReadRegisters(a, length * size / 2);
            if (!r.IsSuccess) return OperateResult<T[]>.From(r);
            return OperateResult<T[]>.Ok(r.Content.Chunk(size).Select(b => convert(RegisterOrder.Apply(b, a.format))).ToArray());
        }

        public OperateResult<short[]> ReadInt16(string address, ushort length) => ReadValues(address, length, 2, b => BinaryPrimitives.ReadInt16BigEndian(b));
        public OperateResult<ushort[]> ReadUInt16(string address, ushort length) => ReadValues(address, length, 2, b => BinaryPrimitives.ReadUInt16BigEndian(b));
        public OperateResult<int[]> ReadInt32(string address, ushort length) => ReadValues(address, length, 4, b => BinaryPrimitives.ReadInt32BigEndian(b));
        public OperateResult<uint[]> ReadUInt32(string address, ushort length) => ReadValues(address, length, 4, b => BinaryPrimitives.ReadUInt32BigEndian(b));
        public OperateResult<long[]> ReadInt64(string address, ushort length) => ReadValues(address, length, 8, b => BinaryPrimitives.ReadInt64BigEndian(b));
        public OperateResult<ulong[]> ReadUInt64(string address, ushort length) => ReadValues(address, length, 8, b => BinaryPrimitives.ReadUInt64BigEndian(b));
        public OperateResult<float[]> ReadFloat(string address, ushort length) => ReadValues(address, length, 4, b => BinaryPrimitives.ReadSingleBigEndian(b));
        public OperateResult<double[]> ReadDouble(string address, ushort length) => ReadValues(address, length, 8, b => BinaryPrimitives.ReadDoubleBigEndian(b));

        // `length` registers as ASCII, two characters a register (first in the high byte, or the low one when IsStringReverse).
        public OperateResult<string> ReadString(string address, ushort length)
        {
            var r = ReadRegisters(Parse(address, 3), length);
            if (!r.IsSuccess) return OperateResult<string>.From(r);
            var b = r.Content;
            if (IsStringReverse) for (int i = 0; i + 1 < b.Length; i += 2) (b[i], b[i + 1]) = (b[i + 1], b[i]);
            return OperateResult<string>.Ok(Encoding.ASCII.GetString(b));
        }

        public Task<OperateResult<short[]>> ReadInt16Async(string address, ushort length) => Task.Run(() => ReadInt16(address, length));
        public Task<OperateResult<ushort[]>> ReadUInt16Async(string address, ushort length) => Task.Run(() => ReadUInt16(address, length));
        public Task<OperateResult<int[]>> ReadInt32Async(string address, ushort length) => Task.Run(() => ReadInt32(address, length));
        public Task<OperateResult<uint[]>> ReadUInt32Async(string address, ushort length) => Task.Run(() => ReadUInt32(address, length));
        public Task<OperateResult<long[]>> ReadInt64Async(string address, ushort length) => Task.Run(() => ReadInt64(address, length));
        public Task<OperateResult<ulong[]>> ReadUInt64Async(string address, ushort length) => Task.Run(() => ReadUInt64(address, length));
        public Task<OperateResult<float[]>> ReadFloatAsync(string address, ushort length) => Task.Run(() => ReadFloat(address, length));
        public Task<OperateResult<double[]>> ReadDoubleAsync(string address, ushort length) => Task.Run(() => ReadDouble(address, length));
        public Task<OperateResult<string>> ReadStringAsync(string address, ushort length) => Task.Run(() => ReadString(address, length));

        private OperateResult Write(string address, byte[] pdu)
        {
            var r = Request(Parse(address, 0).station, pdu);
            return r.IsSuccess ? OperateResult.Ok() : r;
        }

        public OperateResult Write(string address, bool value) => Write(address, Pdu(5, Parse(address, 5).address, (ushort)(value ? 0xFF00 : 0)));
        public OperateResult Write(string address, ushort value) => Write(address, Pdu(6, Parse(address, 6).address, value));

        public OperateResult Write(string address, bool[] values)
        {
            var data = new byte[(values.Length + 7) / 8];
            for (int i = 0; i < values.Length; i++) if (values[i]) data[i / 8] |= (byte)(1 << (i % 8));
            return Write(address, Pdu(15, Parse(address, 15).address, (ushort)values.Length, data));
        }

        public OperateResult Write(string address, ushort[] values)
        {
            var data = new byte[values.Length * 2];
            for (int i = 0; i < values.Length; i++) BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(i * 2), values[i]);
            return Write(address, Pdu(16, Parse(address, 16).address, (ushort)values.Length, data));
        }
    }
}
