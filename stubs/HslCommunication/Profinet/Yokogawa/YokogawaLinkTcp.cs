// HslCommunication replacement: Yokogawa FA-M3 personal computer link, binary commands over TCP
// (01/02 bit read/write, 11/12 word read/write). Bit devices X, Y, I, E, M, L; word devices D, B, F, R, W.
// "D10.2" is bit 2 of word D10; on a bit device "M100.3" is M103. Words travel high byte first.
using System.Buffers.Binary;
using System.Text.RegularExpressions;
using HslCommunication.Core;
using HslCommunication.Core.Device;

namespace HslCommunication.Profinet.Yokogawa
{
    public class YokogawaLinkTcp : DeviceWordNet
    {
        private static readonly Dictionary<string, ushort> Codes = new()
        {
            ["X"] = 0x18, ["Y"] = 0x19, ["I"] = 0x09, ["E"] = 0x05, ["M"] = 0x0D, ["L"] = 0x0C,
            ["D"] = 0x04, ["B"] = 0x02, ["F"] = 0x06, ["R"] = 0x12, ["W"] = 0x17
        };

        public byte CpuNumber { get; set; } = 1;

        public YokogawaLinkTcp(string ipAddress, int port) : base(ipAddress, port, DataFormat.CDAB) { }

        private static (ushort code, bool bitDevice, int number, int bit) Parse(string address)
        {
            var m = Regex.Match(address ?? "", @"^([A-Z])(\d+)(?:\.(\d+))?$", RegexOptions.IgnoreCase);
            if (!m.Success || !Codes.TryGetValue(m.Groups[1].Value.ToUpper(), out var code)) throw new FormatException($"Unsupported Yokogawa address '{address}'.");
            return (code, code is 0x18 or 0x19 or 0x09 or 0x05 or 0x0D or 0x0C, int.Parse(m.Groups[2].Value), m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0);
        }

        // Command, CPU number, length, then device code, number, count and data; returns the answer's data.
        private byte[] Command(byte command, ushort code, int number, int count, byte[] data)
        {
            var f = new byte[12 + data.Length];
            (f[0], f[1]) = (command, CpuNumber);
            BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(2), (ushort)(8 + data.Length));
            BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(4), code);
            BinaryPrimitives.WriteInt32BigEndian(f.AsSpan(6), number);
            BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(10), (ushort)count);
            data.CopyTo(f, 12);
            Send(f);
            var head = ReceiveExact(4);
            var body = ReceiveExact(BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(2)));
            Received(head.Concat(body).ToArray());
            if (head[0] != (command | 0x80)) throw new InvalidDataException($"Answer {head[0]:X2} does not answer command {command:X2}.");
            if (head[1] != 0) throw new DeviceError(head[1], $"Yokogawa end code {head[1]:X2}.");
            return body;
        }

        protected override byte[] ReadWords(string address, ushort length)
        {
            var a = Parse(address);
            var d = Command(0x11, a.code, a.number, length, Array.Empty<byte>());
            if (d.Length < length * 2) throw new InvalidDataException("Yokogawa answer holds fewer words than asked.");
            return d[..(length * 2)];
        }

        protected override void WriteWords(string address, byte[] value)
        {
            var a = Parse(address);
            Command(0x12, a.code, a.number, value.Length / 2, value);
        }

        protected override bool[] ReadBits(string address, ushort length)
        {
            var a = Parse(address);
            if (!a.bitDevice) return ByteTransform.TransBool(ReadWords($"{address.Split('.')[0]}", (ushort)((a.bit + length + 15) / 16)), a.bit, length);
            return Command(0x01, a.code, a.number + a.bit, length, Array.Empty<byte>()).Take(length).Select(b => b != 0).ToArray();
        }

        protected override void WriteBit(string address, bool value)
        {
            var a = Parse(address);
            if (!a.bitDevice) throw new FormatException($"'{address}' is not a bit device.");
            Command(0x02, a.code, a.number + a.bit, 1, new[] { (byte)(value ? 1 : 0) });
        }
    }
}
