// HslCommunication replacement: Yaskawa extended MEMOBUS client over TCP (218 header; register data passed as the PLC
// holds it, little-endian words). Addresses: "MW100"/"M100" holding registers, "IW100"/"I100" input registers (read),
// "MB00100A"/"IB101" bits (register number, then the bit as one hex digit).
using System.Buffers.Binary;
using System.Text.RegularExpressions;
using HslCommunication.Core;
using HslCommunication.Core.Device;

namespace HslCommunication.Profinet.YASKAWA
{
    public class MemobusTcpNet : DeviceTcpNet
    {
        private byte serial;

        public byte CpuTo { get; set; } = 1;
        public byte CpuFrom { get; set; } = 1;

        public MemobusTcpNet(string ipAddress, int port)
        {
            IpAddress = ipAddress;
            Port = port;
            ByteTransform = new ByteTransform(DataFormat.DCBA);
        }

        // (area letter M or I, register number, bit number or -1 for a register address)
        private static (char area, int register, int bit) Parse(string address)
        {
            var m = Regex.Match(address.Trim().ToUpper(), @"^(?:([MI])W?(\d+)|([MI])B(\d+)([0-9A-F]))$");
            if (!m.Success) throw new FormatException($"Address '{address}' is not a MEMOBUS address.");
            return m.Groups[1].Success ? (m.Groups[1].Value[0], int.Parse(m.Groups[2].Value), -1)
                : (m.Groups[3].Value[0], int.Parse(m.Groups[4].Value), Convert.ToInt32(m.Groups[5].Value, 16));
        }

        private static byte[] Words(params int[] values) => values.SelectMany(v => new[] { (byte)v, (byte)(v >> 8) }).ToArray();

        // Sends one extended MEMOBUS request (sub-function code + its data), returns the answer's data after the CPU bytes.
        private byte[] Request(byte sfc, byte[] data)
        {
            var f = new byte[18 + data.Length];
            f[0] = 0x11; f[1] = ++serial; f[3] = 0;
            BinaryPrimitives.WriteUInt16LittleEndian(f.AsSpan(6), (ushort)f.Length);
            BinaryPrimitives.WriteUInt16LittleEndian(f.AsSpan(12), (ushort)(4 + data.Length));
            f[14] = 0x20; f[15] = sfc; f[16] = (byte)(CpuTo << 4 | CpuFrom & 0x0F);
            data.CopyTo(f, 18);
            Send(f);
            var head = Receive(12);
            var r = head.Concat(Receive(BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(6)) - 12)).ToArray();
            LogReceived(r);
            if (r[0] != 0x19 || r[1] != serial) throw new InvalidDataException("MEMOBUS answer does not match the request.");
            if (r[15] == (sfc | 0x80)) throw new PlcException(r[18], $"MEMOBUS exception {r[18]} on function {sfc:X2}");
            return r[18..];
        }

        private static int Register((char area, int register, int bit) a, char area)
        {
            if (a.area != area || a.bit >= 0) throw new FormatException($"Address is not a {area}W register.");
            return a.register;
        }

        // `length` bytes of registers (holding 0x09 or input 0x0A), whole registers.
        public override OperateResult<byte[]> Read(string address, ushort length) => Exchange(() =>
        {
            var a = Parse(address);
            int count = (length + 1) / 2;
            return Request(a.area == 'M' ? (byte)0x09 : (byte)0x0A, Words(Register(a, a.area), count))[2..(2 + length)];
        });

        // Writes holding registers (0x0B); an odd byte count is padded with a zero byte.
        public override OperateResult Write(string address, byte[] value) => Exchange(() =>
        {
            var data = value.Length % 2 == 0 ? value : value.Append((byte)0).ToArray();
            Request(0x0B, Words(Register(Parse(address), 'M'), data.Length / 2).Concat(data).ToArray());
        });

        // A coil (MB, 0x01) or an input relay (IB, 0x02): relay number = register * 16 + bit.
        public override OperateResult<bool> ReadBool(string address) => Exchange(() =>
        {
            var a = Parse(address);
            if (a.bit < 0) throw new FormatException($"Address '{address}' is not a bit address.");
            return (Request(a.area == 'M' ? (byte)0x01 : (byte)0x02, Words(a.register * 16 + a.bit, 1))[2] & 1) == 1;
        });

        public override OperateResult Write(string address, bool value) => Exchange(() =>
        {
            var a = Parse(address);
            if (a.area != 'M' || a.bit < 0) throw new FormatException($"Address '{address}' is not a coil (MB) address.");
            Request(0x05, Words(a.register * 16 + a.bit).Concat(new byte[] { (byte)(value ? 1 : 0), 0 }).ToArray());
        });

        // Holding registers at scattered addresses (0x0D): two bytes each, in the order asked.
        public OperateResult<byte[]> ReadRandom(string[] address) => Exchange(() =>
        {
            var regs = address.Select(x => Register(Parse(x), 'M')).ToArray();
            return Request(0x0D, Words(regs.Prepend(regs.Length).ToArray()))[2..(2 + regs.Length * 2)];
        });

        // Writes holding registers at scattered addresses (0x0E): two bytes of `value` for each address.
        public OperateResult WriteRandom(ushort[] address, byte[] value) => Exchange(() =>
        {
            var data = Words(address.Length).Concat(address.SelectMany((x, i) => Words(x).Concat(value.Skip(i * 2).Take(2)))).ToArray();
            Request(0x0E, data);
        });
    }
}
