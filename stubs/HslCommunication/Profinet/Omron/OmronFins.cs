// HslCommunication replacement: Omron FINS clients (memory area read 01 01 / write 01 02) over FINS/TCP and UDP.
// Addresses: D/DM, C/CIO, W, H, A, T/TIM + word number, ".bit" for a bit ("D100.3"); TIM bits are the completion flags.
using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;
using HslCommunication.Core;
using HslCommunication.Core.Device;
using HslCommunication.Profinet.Omron.Helper;

namespace HslCommunication.Profinet.Omron
{
    public abstract class OmronFinsBase : DeviceWordNet, IOmronFins
    {
        public byte ICF { get; set; } = 0x80;
        public byte DNA { get; set; }
        public byte DA1 { get; set; }
        public byte DA2 { get; set; }
        public byte SNA { get; set; }
        public byte SA1 { get; set; }
        public byte SA2 { get; set; }
        public byte SID { get; set; }

        protected OmronFinsBase(string ip, int port, bool udp) : base(ip, port, DataFormat.CDAB, udp) { }

        // Sends one FINS frame, returns the FINS response frame.
        protected abstract byte[] Transact(byte[] fins);

        private static (byte bitCode, byte wordCode, ushort word, byte bit) Parse(string address)
        {
            var m = Regex.Match(address ?? "", @"^(DM|D|CIO|C|W|H|A|TIM|T)(\d+)(?:\.(\d+))?$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new FormatException($"Unsupported FINS address '{address}'.");
            var (bitCode, wordCode) = m.Groups[1].Value.ToUpper() switch
            {
                "D" or "DM" => (0x02, 0x82), "C" or "CIO" => (0x30, 0xB0), "W" => (0x31, 0xB1), "H" => (0x32, 0xB2), "A" => (0x33, 0xB3), _ => (0x09, 0x89)
            };
            return ((byte)bitCode, (byte)wordCode, ushort.Parse(m.Groups[2].Value), m.Groups[3].Success ? byte.Parse(m.Groups[3].Value) : (byte)0);
        }

        // Command 01 `src` on area `code`, address, bit, item count, then `data`; returns the response's data.
        private byte[] Command(byte src, byte code, ushort word, byte bit, int count, byte[] data)
        {
            var f = new byte[18 + data.Length];
            (f[0], f[2], f[3], f[4], f[5], f[6], f[7], f[8], f[9]) = (ICF, 0x02, DNA, DA1, DA2, SNA, SA1, SA2, SID);
            (f[10], f[11], f[12]) = (0x01, src, code);
            BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(13), word);
            f[15] = bit;
            BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(16), (ushort)count);
            data.CopyTo(f, 18);
            var r = Transact(f);
            if (r.Length < 14) throw new InvalidDataException("FINS response too short.");
            int end = (r[12] & 0x7F) << 8 | r[13] & 0x3F;
            if (end != 0) throw new DeviceError(end, $"FINS end code {end:X4}.");
            return r[14..];
        }

        protected override byte[] ReadWords(string address, ushort length)
        {
            var a = Parse(address);
            var d = Command(0x01, a.wordCode, a.word, 0, length, Array.Empty<byte>());
            if (d.Length < length * 2) throw new InvalidDataException("FINS response holds fewer words than asked.");
            return d[..(length * 2)];
        }

        protected override void WriteWords(string address, byte[] value)
        {
            var a = Parse(address);
            Command(0x02, a.wordCode, a.word, 0, value.Length / 2, value);
        }

        protected override bool[] ReadBits(string address, ushort length)
        {
            var a = Parse(address);
            return Command(0x01, a.bitCode, a.word, a.bit, length, Array.Empty<byte>()).Take(length).Select(b => b != 0).ToArray();
        }

        protected override void WriteBit(string address, bool value)
        {
            var a = Parse(address);
            Command(0x02, a.bitCode, a.word, a.bit, 1, new[] { (byte)(value ? 1 : 0) });
        }
    }

    // FINS/TCP: "FINS" header (length, command, error code); node addresses exchanged on connect.
    public class OmronFinsNet : OmronFinsBase
    {
        public OmronFinsNet(string ipAddress, int port) : base(ipAddress, port, false) { }

        private static byte[] Header(int command, byte[] body)
        {
            var h = new byte[16 + body.Length];
            Encoding.ASCII.GetBytes("FINS").CopyTo(h, 0);
            BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(4), 8 + body.Length);
            BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(8), command);
            body.CopyTo(h, 16);
            return h;
        }

        // Returns the body after the 16-byte header of the next frame; a nonzero error code fails.
        private byte[] ReceiveFrame()
        {
            var head = ReceiveExact(8);
            var frame = Received(head.Concat(ReceiveExact(BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(4)))).ToArray());
            int error = BinaryPrimitives.ReadInt32BigEndian(frame.AsSpan(12));
            if (error != 0) throw new DeviceError(error, $"FINS/TCP error code {error}.");
            return frame[16..];
        }

        protected override void OnConnected()
        {
            Send(Header(0, new byte[] { 0, 0, 0, SA1 }));
            ReceiveFrame();
        }

        protected override byte[] Transact(byte[] fins)
        {
            Send(Header(2, fins));
            return ReceiveFrame();
        }
    }

    // FINS/UDP: the bare FINS frame in a datagram.
    public class OmronFinsUdp : OmronFinsBase
    {
        public OmronFinsUdp(string ipAddress, int port) : base(ipAddress, port, true) { }

        protected override byte[] Transact(byte[] fins)
        {
            Send(fins);
            return Received(ReceiveDatagram());
        }
    }
}
