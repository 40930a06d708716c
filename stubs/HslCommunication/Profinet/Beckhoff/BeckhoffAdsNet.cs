// HslCommunication replacement: Beckhoff ADS client over AMS/TCP (ADS Read/Write commands, little-endian values).
// Addresses: M/I/Q + byte offset ("M100": index group 0x4020, "I0": 0xF020, "Q0": 0xF030); target AMS NetId = IP + ".1.1", AMS port 851.
using System.Buffers.Binary;
using System.Net;
using System.Text.RegularExpressions;
using HslCommunication.Core;
using HslCommunication.Core.Device;

namespace HslCommunication.Profinet.Beckhoff
{
    public class BeckhoffAdsNet : DeviceTcpNet
    {
        private uint invokeId;

        public BeckhoffAdsNet(string ipAddress, int port)
        {
            IpAddress = ipAddress;
            Port = port;
            ByteTransform = new ByteTransform(DataFormat.DCBA);
        }

        private static (uint group, uint offset) Parse(string address)
        {
            var m = Regex.Match(address.Trim().ToUpper(), @"^([MIQ])(\d+)$");
            if (!m.Success) throw new FormatException($"Address '{address}' is not an ADS address.");
            uint group = m.Groups[1].Value switch { "M" => 0x4020u, "I" => 0xF020u, _ => 0xF030u };
            return (group, uint.Parse(m.Groups[2].Value));
        }

        private static byte[] NetId(string ip) => IPAddress.Parse(ip).GetAddressBytes().Concat(new byte[] { 1, 1 }).ToArray();

        // Sends one ADS command (command id 2 read, 3 write) and returns the answer's data after its result code.
        private byte[] Command(ushort command, byte[] data)
        {
            var f = new byte[38 + data.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(2), (uint)(32 + data.Length));
            NetId(IpAddress).CopyTo(f, 6);
            BinaryPrimitives.WriteUInt16LittleEndian(f.AsSpan(12), 851);
            NetId(((IPEndPoint)stream.Socket.LocalEndPoint).Address.MapToIPv4().ToString()).CopyTo(f, 14);
            BinaryPrimitives.WriteUInt16LittleEndian(f.AsSpan(20), 32905);
            BinaryPrimitives.WriteUInt16LittleEndian(f.AsSpan(22), command);
            BinaryPrimitives.WriteUInt16LittleEndian(f.AsSpan(24), 4);
            BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(26), (uint)data.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(34), ++invokeId);
            data.CopyTo(f, 38);
            Send(f);
            var head = Receive(6);
            var r = head.Concat(Receive((int)BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(2)))).ToArray();
            LogReceived(r);
            if (BinaryPrimitives.ReadUInt32LittleEndian(r.AsSpan(34)) != invokeId) throw new InvalidDataException("ADS answer does not match the request.");
            uint error = BinaryPrimitives.ReadUInt32LittleEndian(r.AsSpan(30));
            if (error == 0 && r.Length >= 42) error = BinaryPrimitives.ReadUInt32LittleEndian(r.AsSpan(38));
            if (error != 0) throw new PlcException((int)error, $"ADS error 0x{error:X}");
            return r[42..];
        }

        private static byte[] Request((uint group, uint offset) a, int length, byte[] value = null)
        {
            var d = new byte[12 + (value?.Length ?? 0)];
            BinaryPrimitives.WriteUInt32LittleEndian(d, a.group);
            BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(4), a.offset);
            BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(8), (uint)length);
            value?.CopyTo(d, 12);
            return d;
        }

        public override OperateResult<byte[]> Read(string address, ushort length) => Exchange(() => Command(2, Request(Parse(address), length))[4..(4 + length)]);

        public override OperateResult Write(string address, byte[] value) => Exchange(() => Command(3, Request(Parse(address), value.Length, value)));

        // A PLC BOOL is one byte.
        public override OperateResult<bool> ReadBool(string address) => Exchange(() => Command(2, Request(Parse(address), 1))[4] != 0);

        public override OperateResult Write(string address, bool value) => Write(address, new[] { (byte)(value ? 1 : 0) });
    }
}
