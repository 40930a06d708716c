// Lextm.SharpSnmpLib replacement: SNMP data types, variable bindings and their BER encoding.
using System.Net;
using System.Numerics;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    public enum VersionCode { V1 = 0, V2 = 1 }

    public abstract class SnmpData
    {
        internal abstract byte Tag { get; }
        internal virtual byte[] Content => [];
        internal byte[] Encode() => Ber.Tlv(Tag, Content);
        public override string ToString() => GetType().Name;

        internal static SnmpData Decode(byte tag, byte[] c) => tag switch {
            0x02 => new Integer32((int)Ber.Number(c)),
            0x04 => new OctetString(c),
            0x05 => new Null(),
            0x06 => new ObjectIdentifier(c),
            0x40 => new IP(c),
            0x41 => new Counter32((ulong)Ber.Number(c)),
            0x42 => new Gauge32((ulong)Ber.Number(c)),
            0x43 => new TimeTicks((ulong)Ber.Number(c)),
            0x44 => new Opaque(c),
            0x46 => new Counter64((ulong)Ber.Number(c)),
            0x80 => new NoSuchObject(),
            0x81 => new NoSuchInstance(),
            0x82 => new EndOfMibView(),
            _ => throw new InvalidDataException($"Unknown SNMP data type 0x{tag:X2}")
        };
    }

    public class Integer32(int value) : SnmpData
    {
        internal override byte Tag => 0x02;
        internal override byte[] Content => Ber.Number(value);
        public override string ToString() => value.ToString();
    }

    public abstract class Unsigned(ulong value) : SnmpData
    {
        internal override byte[] Content => Ber.Number(value);
        public override string ToString() => value.ToString();
    }
    public class Counter32(ulong value) : Unsigned(value) { internal override byte Tag => 0x41; }
    public class Gauge32(ulong value) : Unsigned(value) { internal override byte Tag => 0x42; }
    public class TimeTicks(ulong value) : Unsigned(value) { internal override byte Tag => 0x43; }
    public class Counter64(ulong value) : Unsigned(value) { internal override byte Tag => 0x46; }

    public class OctetString : SnmpData
    {
        readonly byte[] raw;
        public OctetString(string text) { raw = Encoding.UTF8.GetBytes(text ?? ""); }
        internal OctetString(byte[] raw) { this.raw = raw; }
        internal override byte Tag => 0x04;
        internal override byte[] Content => raw;
        public override string ToString() => Encoding.UTF8.GetString(raw);
    }

    public class IP(byte[] raw) : SnmpData
    {
        internal override byte Tag => 0x40;
        internal override byte[] Content => raw;
        public override string ToString() => new IPAddress(raw).ToString();
    }

    public class Opaque(byte[] raw) : SnmpData
    {
        internal override byte Tag => 0x44;
        internal override byte[] Content => raw;
        public override string ToString() => Convert.ToHexString(raw);
    }

    public class Null : SnmpData { internal override byte Tag => 0x05; }
    public class NoSuchObject : SnmpData { internal override byte Tag => 0x80; }
    public class NoSuchInstance : SnmpData { internal override byte Tag => 0x81; }
    public class EndOfMibView : SnmpData { internal override byte Tag => 0x82; }

    public class ObjectIdentifier : SnmpData
    {
        readonly uint[] arcs;
        public ObjectIdentifier(string dotted) {
            arcs = dotted.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(uint.Parse).ToArray();
        }
        internal ObjectIdentifier(byte[] c) {
            var list = new List<uint>();
            uint v = 0;
            foreach (var b in c) {
                v = (v << 7) | (uint)(b & 0x7f);
                if (b >= 0x80) continue;
                if (list.Count == 0) list.AddRange(v < 80 ? [v / 40, v % 40] : [2, v - 80]);
                else list.Add(v);
                v = 0;
            }
            arcs = list.ToArray();
        }
        internal override byte Tag => 0x06;
        internal override byte[] Content {
            get {
                var bytes = new List<byte>();
                var values = arcs.Length < 2 ? arcs : [arcs[0] * 40 + arcs[1], .. arcs[2..]];
                foreach (var v in values) {
                    var part = new List<byte> { (byte)(v & 0x7f) };
                    for (var r = v >> 7; r > 0; r >>= 7) part.Insert(0, (byte)(0x80 | (r & 0x7f)));
                    bytes.AddRange(part);
                }
                return bytes.ToArray();
            }
        }
        internal bool IsWithin(ObjectIdentifier root) => arcs.Length > root.arcs.Length && arcs.Take(root.arcs.Length).SequenceEqual(root.arcs);
        public override string ToString() => string.Join(".", arcs);
    }

    public class Variable
    {
        public ObjectIdentifier Id { get; }
        public SnmpData Data { get; }
        public Variable(ObjectIdentifier id) : this(id, new Null()) {}
        public Variable(ObjectIdentifier id, SnmpData data) { Id = id; Data = data; }
    }

    static class Ber
    {
        internal static byte[] Number(BigInteger v) => v.ToByteArray(false, true);
        internal static BigInteger Number(byte[] c) => new BigInteger(c, false, true);

        internal static byte[] Tlv(byte tag, params byte[][] parts) {
            var content = parts.SelectMany(p => p).ToArray();
            var len = Number(content.Length).SkipWhile(b => b == 0).ToArray();
            byte[] head = content.Length < 0x80 ? [tag, (byte)content.Length] : [tag, (byte)(0x80 | len.Length), .. len];
            return [.. head, .. content];
        }

        // Reads one tag-length-value at pos and moves pos past it.
        internal static (byte tag, byte[] content) Read(byte[] b, ref int pos) {
            var tag = b[pos++];
            int len = b[pos++];
            if (len >= 0x80) {
                var n = len & 0x7f;
                len = 0;
                for (var i = 0; i < n; i++) len = (len << 8) | b[pos++];
            }
            var content = b[pos..(pos + len)];
            pos += len;
            return (tag, content);
        }
    }
}
