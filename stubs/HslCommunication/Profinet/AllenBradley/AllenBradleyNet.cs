// HslCommunication replacement: Allen-Bradley ControlLogix/CompactLogix (1756/1769) over EtherNet/IP: a registered session,
// CIP Read Tag (0x4C) / Write Tag (0x4D) by symbolic tag name ("Tag", "Udt.Member", "Array[3]"), sent unconnected
// (SendRRData) through the Connection Manager's Unconnected Send to the CPU in backplane slot `Slot`. Values little-endian.
using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;
using HslCommunication.Core;
using HslCommunication.Core.Device;

namespace HslCommunication.Profinet.AllenBradley
{
    // EtherNet/IP encapsulation: 24-byte header (command, length, session, status, context, options), then the command data.
    internal static class Eip
    {
        public static byte[] Frame(ushort command, uint session, byte[] data)
        {
            var f = new byte[24 + data.Length];
            BinaryPrimitives.WriteUInt16LittleEndian(f, command);
            BinaryPrimitives.WriteUInt16LittleEndian(f.AsSpan(2), (ushort)data.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(4), session);
            data.CopyTo(f, 24);
            return f;
        }

        // SendRRData (0x6F) data: interface handle, timeout, a null address item and an unconnected data item.
        public static byte[] RRData(byte[] cip)
        {
            var d = new byte[16 + cip.Length];
            d[4] = 10; d[6] = 2; d[12] = 0xB2;
            BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(14), (ushort)cip.Length);
            cip.CopyTo(d, 16);
            return d;
        }

        // The CIP reply inside a SendRRData reply: checks the general status and returns the reply data.
        public static byte[] CipReply(byte[] rr)
        {
            int at = 8 + 4 + BinaryPrimitives.ReadUInt16LittleEndian(rr.AsSpan(10)) + 4;
            var cip = rr[at..];
            if (cip[2] != 0) throw new PlcException(cip[2], $"CIP general status 0x{cip[2]:X2}");
            return cip[(4 + cip[3] * 2)..];
        }

        public static byte[] Request(byte service, byte[] path, byte[] data) =>
            new[] { service, (byte)(path.Length / 2) }.Concat(path).Concat(data).ToArray();
    }

    public class AllenBradleyNet : DeviceTcpNet
    {
        private uint session;

        public byte Slot { get; set; }

        public AllenBradleyNet(string ipAddress, int port = 44818)
        {
            IpAddress = ipAddress;
            Port = port;
            ByteTransform = new ByteTransform(DataFormat.DCBA);
        }

        private byte[] Command(ushort command, byte[] data)
        {
            Send(Eip.Frame(command, session, data));
            var head = Receive(24);
            var body = Receive(BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(2)));
            LogReceived(head.Concat(body).ToArray());
            uint status = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(8));
            if (status != 0) throw new PlcException((int)status, $"EtherNet/IP encapsulation status 0x{status:X}");
            session = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4));
            return body;
        }

        protected override void OnConnected()
        {
            session = 0;
            Command(0x65, new byte[] { 1, 0, 0, 0 });
        }

        // The request wrapped in an Unconnected Send (0x52) routed to backplane port 1, slot `Slot`.
        protected virtual byte[] Route(byte[] request)
        {
            var r = new List<byte> { 0x52, 0x02, 0x20, 0x06, 0x24, 0x01, 0x0A, 0x0E, (byte)request.Length, (byte)(request.Length >> 8) };
            r.AddRange(request);
            if (request.Length % 2 == 1) r.Add(0);
            r.AddRange(new byte[] { 0x01, 0x00, 0x01, Slot });
            return r.ToArray();
        }

        // Symbolic segments (0x91) per dotted part, an element segment (0x28/0x29) per [index].
        private static byte[] TagPath(string tag)
        {
            var p = new List<byte>();
            foreach (var part in tag.Split('.'))
            {
                var m = Regex.Match(part, @"^([A-Za-z_:][\w:]*)(?:\[(\d+)\])?$");
                if (!m.Success) throw new FormatException($"'{tag}' is not a tag name.");
                var name = Encoding.ASCII.GetBytes(m.Groups[1].Value);
                p.Add(0x91); p.Add((byte)name.Length); p.AddRange(name);
                if (name.Length % 2 == 1) p.Add(0);
                if (!m.Groups[2].Success) continue;
                int i = int.Parse(m.Groups[2].Value);
                p.AddRange(i < 256 ? new byte[] { 0x28, (byte)i } : new byte[] { 0x29, 0, (byte)i, (byte)(i >> 8) });
            }
            return p.ToArray();
        }

        private byte[] Cip(byte service, string tag, byte[] data) =>
            Eip.CipReply(Command(0x6F, Eip.RRData(Route(Eip.Request(service, TagPath(tag), data)))));

        // (type code, data) of `count` elements of the tag.
        private OperateResult<(ushort type, byte[] data)> ReadTag(string address, ushort count) => Exchange(() =>
        {
            var r = Cip(0x4C, address, new[] { (byte)count, (byte)(count >> 8) });
            return (BinaryPrimitives.ReadUInt16LittleEndian(r), r[2..]);
        });

        protected OperateResult WriteTag(string address, ushort type, byte[] value, int count = 1) => Exchange(() =>
        {
            Cip(0x4D, address, new[] { (byte)type, (byte)(type >> 8), (byte)count, (byte)(count >> 8) }.Concat(value).ToArray());
        });

        public override OperateResult<byte[]> Read(string address, ushort length)
        {
            var r = ReadTag(address, length);
            return r.IsSuccess ? OperateResult<byte[]>.Ok(r.Content.data) : OperateResult<byte[]>.From(r);
        }

        private OperateResult<T> ReadOne<T>(string address, Func<byte[], T> convert)
        {
            var r = Read(address, 1);
            return r.IsSuccess ? OperateResult<T>.Ok(convert(r.Content)) : OperateResult<T>.From(r);
        }

        public override OperateResult<bool> ReadBool(string address) => ReadOne(address, b => b[0] != 0);
        public new OperateResult<short> ReadInt16(string address) => ReadOne(address, b => BitConverter.ToInt16(b));
        public new OperateResult<ushort> ReadUInt16(string address) => ReadOne(address, b => BitConverter.ToUInt16(b));
        public new OperateResult<int> ReadInt32(string address) => ReadOne(address, b => BitConverter.ToInt32(b));
        public new OperateResult<uint> ReadUInt32(string address) => ReadOne(address, b => BitConverter.ToUInt32(b));
        public new OperateResult<long> ReadInt64(string address) => ReadOne(address, b => BitConverter.ToInt64(b));
        public new OperateResult<ulong> ReadUInt64(string address) => ReadOne(address, b => BitConverter.ToUInt64(b));
        public new OperateResult<float> ReadFloat(string address) => ReadOne(address, b => BitConverter.ToSingle(b));
        public new OperateResult<double> ReadDouble(string address) => ReadOne(address, b => BitConverter.ToDouble(b));

        // A Micro800 STRING (type 0xDA: a length byte, then the characters), at most `length` characters.
        public OperateResult<string> ReadString(string address, ushort length)
        {
            var r = ReadTag(address, 1);
            if (!r.IsSuccess) return OperateResult<string>.From(r);
            var d = r.Content.data;
            var s = r.Content.type == 0xDA ? Encoding.ASCII.GetString(d, 1, Math.Min(d[0], d.Length - 1)) : Encoding.ASCII.GetString(d);
            return OperateResult<string>.Ok(s.Length > length && length > 0 ? s[..length] : s);
        }

        public Task<OperateResult<byte[]>> ReadAsync(string address, ushort length) => Task.Run(() => Read(address, length));
        public Task<OperateResult<bool>> ReadBoolAsync(string address) => Task.Run(() => ReadBool(address));
        public Task<OperateResult<byte>> ReadByteAsync(string address) => Task.Run(() => ReadByte(address));
        public Task<OperateResult<short>> ReadInt16Async(string address) => Task.Run(() => ReadInt16(address));
        public Task<OperateResult<ushort>> ReadUInt16Async(string address) => Task.Run(() => ReadUInt16(address));
        public Task<OperateResult<int>> ReadInt32Async(string address) => Task.Run(() => ReadInt32(address));
        public Task<OperateResult<uint>> ReadUInt32Async(string address) => Task.Run(() => ReadUInt32(address));
        public Task<OperateResult<long>> ReadInt64Async(string address) => Task.Run(() => ReadInt64(address));
        public Task<OperateResult<ulong>> ReadUInt64Async(string address) => Task.Run(() => ReadUInt64(address));
        public Task<OperateResult<float>> ReadFloatAsync(string address) => Task.Run(() => ReadFloat(address));
        public Task<OperateResult<double>> ReadDoubleAsync(string address) => Task.Run(() => ReadDouble(address));

        // Bytes go as a SINT array.
        public override OperateResult Write(string address, byte[] value) => WriteTag(address, 0xC2, value, value.Length);
        public override OperateResult Write(string address, bool value) => WriteTag(address, 0xC1, new[] { (byte)(value ? 1 : 0) });
        public new OperateResult Write(string address, short value) => WriteTag(address, 0xC3, BitConverter.GetBytes(value));
        public new OperateResult Write(string address, ushort value) => WriteTag(address, 0xC7, BitConverter.GetBytes(value));
        public new OperateResult Write(string address, int value) => WriteTag(address, 0xC4, BitConverter.GetBytes(value));
        public new OperateResult Write(string address, uint value) => WriteTag(address, 0xC8, BitConverter.GetBytes(value));
        public new OperateResult Write(string address, long value) => WriteTag(address, 0xC5, BitConverter.GetBytes(value));
        public new OperateResult Write(string address, ulong value) => WriteTag(address, 0xC9, BitConverter.GetBytes(value));
        public new OperateResult Write(string address, float value) => WriteTag(address, 0xCA, BitConverter.GetBytes(value));
        public new OperateResult Write(string address, double value) => WriteTag(address, 0xCB, BitConverter.GetBytes(value));

        // A Logix STRING: its .LEN, then its characters into .DATA.
        public virtual OperateResult Write(string address, string value)
        {
            var b = Encoding.ASCII.GetBytes(value ?? "");
            var r = Write(address + ".LEN", b.Length);
            return r.IsSuccess && b.Length > 0 ? Write(address + ".DATA", b) : r;
        }
    }

    // Micro800 (Micro820/850/870): the same CIP tag services, sent to the controller itself (no backplane routing).
    public class AllenBradleyMicroCip : AllenBradleyNet
    {
        public AllenBradleyMicroCip(string ipAddress, int port = 44818) : base(ipAddress, port) { }

        protected override byte[] Route(byte[] request) => request;

        // A Micro800 STRING (type 0xDA).
        public override OperateResult Write(string address, string value)
        {
            var b = Encoding.ASCII.GetBytes(value ?? "");
            return WriteTag(address, 0xDA, new[] { (byte)b.Length }.Concat(b).ToArray());
        }
    }
}
