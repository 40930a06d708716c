// HslCommunication replacement: Siemens S7 client over ISO-on-TCP (TPKT + COTP + S7 read/write var).
// Addresses: I/Q/M/V + byte offset ("M10", "MW10", "I0.1"), "DB1.DBW10", "DB1.10", "DB1.DBX0.1" (V = DB1).
using System.Buffers.Binary;
using System.Text.RegularExpressions;
using HslCommunication.Core;
using HslCommunication.Core.Device;

namespace HslCommunication.Profinet.Siemens
{
    public enum SiemensPLCS { S1200 = 1, S300 = 2, S400 = 3, S1500 = 4, S200Smart = 5, S200 = 6 }

    public class SiemensS7Net : DeviceTcpNet
    {
        private const int MaxBytes = 200;
        private ushort pduRef;

        public SiemensPLCS Model { get; }
        public byte Rack { get; set; }
        public byte Slot { get; set; }
        public int LocalTSAP { get; set; } = 0x0100;
        public int DestTSAP { get; set; } = 0x0102;

        public SiemensS7Net(SiemensPLCS model)
        {
            Model = model;
            Port = 102;
            ByteTransform = new ByteTransform(DataFormat.ABCD);
        }

        // (area code, DB number, bit address = byte * 8 + bit)
        internal static (byte area, ushort db, int bitAddress) Parse(string address)
        {
            var m = Regex.Match(address.Trim().ToUpper(), @"^(?:DB(\d+)\.(?:DB[XBWD])?|([IEQAMV])[XBWD]?)(\d+)(?:\.([0-7]))?$");
            if (!m.Success) throw new FormatException($"Address '{address}' is not an S7 address.");
            int bit = int.Parse(m.Groups[3].Value) * 8 + (m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 0);
            if (m.Groups[1].Success) return (0x84, ushort.Parse(m.Groups[1].Value), bit);
            return m.Groups[2].Value switch
            {
                "I" or "E" => ((byte)0x81, (ushort)0, bit),
                "Q" or "A" => ((byte)0x82, (ushort)0, bit),
                "M" => ((byte)0x83, (ushort)0, bit),
                _ => ((byte)0x84, (ushort)1, bit),
            };
        }

        private byte[] Tpkt(byte[] payload)
        {
            var f = new byte[4 + payload.Length];
            f[0] = 3;
            BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(2), (ushort)f.Length);
            payload.CopyTo(f, 4);
            return f;
        }

        private byte[] ReceiveTpkt()
        {
            var head = Receive(4);
            var frame = head.Concat(Receive(BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(2)) - 4)).ToArray();
            LogReceived(frame);
            return frame;
        }

        // Sends an S7 job (parameters + data) in a COTP data frame, returns the ack's parameters and data.
        private (byte[] param, byte[] data) Job(byte[] param, byte[] data)
        {
            var s7 = new byte[10 + param.Length + data.Length];
            s7[0] = 0x32; s7[1] = 1;
            BinaryPrimitives.WriteUInt16BigEndian(s7.AsSpan(4), ++pduRef);
            BinaryPrimitives.WriteUInt16BigEndian(s7.AsSpan(6), (ushort)param.Length);
            BinaryPrimitives.WriteUInt16BigEndian(s7.AsSpan(8), (ushort)data.Length);
            param.CopyTo(s7, 10);
            data.CopyTo(s7, 10 + param.Length);
            Send(Tpkt(new byte[] { 2, 0xF0, 0x80 }.Concat(s7).ToArray()));
            var r = ReceiveTpkt()[7..];
            if (r[0] != 0x32 || r[1] != 3) throw new InvalidDataException("Not an S7 ack_data answer.");
            if (r[10] != 0 || r[11] != 0) throw new PlcException(r[10] << 8 | r[11], $"S7 error class {r[10]:X2} code {r[11]:X2}");
            int pl = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(6)), dl = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(8));
            return (r[12..(12 + pl)], r[(12 + pl)..(12 + pl + dl)]);
        }

        protected override void OnConnected()
        {
            var cr = new byte[] { 0x11, 0xE0, 0, 0, 0, 1, 0, 0xC0, 1, 0x0A, 0xC1, 2, (byte)(LocalTSAP >> 8), (byte)LocalTSAP, 0xC2, 2, (byte)(DestTSAP >> 8), (byte)DestTSAP };
            Send(Tpkt(cr));
            if (ReceiveTpkt()[5] != 0xD0) throw new InvalidDataException("COTP connection refused.");
            Job(new byte[] { 0xF0, 0, 0, 1, 0, 1, 0x03, 0xC0 }, Array.Empty<byte>());
        }

        // One read/write var item: transport size (1 bit, 2 byte), count, DB, area, bit address.
        private static byte[] Item(byte size, int count, (byte area, ushort db, int bitAddress) a) => new byte[]
        {
            0x12, 0x0A, 0x10, size, (byte)(count >> 8), (byte)count, (byte)(a.db >> 8), (byte)a.db, a.area,
            (byte)(a.bitAddress >> 16), (byte)(a.bitAddress >> 8), (byte)a.bitAddress
        };

        private byte[] ReadVar(byte size, int count, (byte area, ushort db, int bitAddress) a)
        {
            var (_, data) = Job(new byte[] { 4, 1 }.Concat(Item(size, count, a)).ToArray(), Array.Empty<byte>());
            if (data[0] != 0xFF) throw new PlcException(data[0], $"S7 read refused, return code {data[0]:X2}");
            return data[4..(4 + count)];
        }

        private void WriteVar(byte size, byte[] value, (byte area, ushort db, int bitAddress) a)
        {
            int bits = size == 1 ? value.Length : value.Length * 8;
            var data = new byte[] { 0, (byte)(size == 1 ? 3 : 4), (byte)(bits >> 8), (byte)bits }.Concat(value).ToArray();
            var (_, r) = Job(new byte[] { 5, 1 }.Concat(Item(size, value.Length, a)).ToArray(), data);
            if (r[0] != 0xFF) throw new PlcException(r[0], $"S7 write refused, return code {r[0]:X2}");
        }

        // `length` bytes from the address on, in requests of at most 200 bytes.
        public override OperateResult<byte[]> Read(string address, ushort length) => Exchange(() =>
        {
            var a = Parse(address);
            var bytes = new List<byte>();
            for (int done = 0; done < length; done += MaxBytes)
                bytes.AddRange(ReadVar(2, Math.Min(MaxBytes, length - done), (a.area, a.db, a.bitAddress + done * 8)));
            return bytes.ToArray();
        });

        public override OperateResult Write(string address, byte[] value) => Exchange(() =>
        {
            var a = Parse(address);
            for (int done = 0; done < value.Length; done += MaxBytes)
                WriteVar(2, value[done..Math.Min(value.Length, done + MaxBytes)], (a.area, a.db, a.bitAddress + done * 8));
        });

        public override OperateResult<bool> ReadBool(string address) => Exchange(() => ReadVar(1, 1, Parse(address))[0] != 0);

        public override OperateResult Write(string address, bool value) => Exchange(() => WriteVar(1, new byte[] { (byte)(value ? 1 : 0) }, Parse(address)));
    }
}
