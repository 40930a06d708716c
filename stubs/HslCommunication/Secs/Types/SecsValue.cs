// HslCommunication replacement: SECS-II items and messages. An item is written as XML, one element per item named after
// its format (List, Binary, Boolean, ASCII, JIS8, I1/I2/I4/I8, U1/U2/U4/U8, F4/F8; None = no body), values separated by
// blanks: <List><ASCII>LOT1</ASCII><U4>1 2</U4></List>. Encoded: format code << 2 | length-byte count, length, data (big-endian).
using System.Text;
using System.Xml.Linq;

namespace HslCommunication.Secs.Types
{
    public class SecsValue
    {
        private static readonly Dictionary<string, (byte code, int size)> formats = new()
        {
            ["List"] = (0x00, 0), ["Binary"] = (0x08, 1), ["Boolean"] = (0x09, 1), ["ASCII"] = (0x10, 1), ["JIS8"] = (0x11, 1),
            ["I8"] = (0x18, 8), ["I1"] = (0x19, 1), ["I2"] = (0x1A, 2), ["I4"] = (0x1C, 4), ["F8"] = (0x20, 8), ["F4"] = (0x24, 4),
            ["U8"] = (0x28, 8), ["U1"] = (0x29, 1), ["U2"] = (0x2A, 2), ["U4"] = (0x2C, 4),
        };

        private readonly string type;
        private readonly string text;
        private readonly List<SecsValue> items;

        public SecsValue(XElement xe)
        {
            type = xe.Name.LocalName;
            if (type != "None" && !formats.ContainsKey(type)) throw new FormatException($"'{type}' is not a SECS-II item format.");
            if (type == "List") items = xe.Elements().Select(e => new SecsValue(e)).ToList();
            else text = xe.Value;
        }

        private SecsValue(string type, string text, List<SecsValue> items) { (this.type, this.text, this.items) = (type, text, items); }

        private string[] Values => text.Split(new[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        private static byte[] BigEndian(byte[] b) => BitConverter.IsLittleEndian ? b.Reverse().ToArray() : b;

        private byte[] Data() => type switch
        {
            "ASCII" or "JIS8" => Encoding.ASCII.GetBytes(text),
            "Binary" or "U1" => Values.Select(v => v.StartsWith("0x") ? Convert.ToByte(v, 16) : byte.Parse(v)).ToArray(),
            "Boolean" => Values.Select(v => (byte)(v == "1" || bool.TryParse(v, out var b) && b ? 1 : 0)).ToArray(),
            "I1" => Values.Select(v => (byte)sbyte.Parse(v)).ToArray(),
            _ => Values.SelectMany(v => BigEndian(type switch
            {
                "I2" => BitConverter.GetBytes(short.Parse(v)), "I4" => BitConverter.GetBytes(int.Parse(v)), "I8" => BitConverter.GetBytes(long.Parse(v)),
                "U2" => BitConverter.GetBytes(ushort.Parse(v)), "U4" => BitConverter.GetBytes(uint.Parse(v)), "U8" => BitConverter.GetBytes(ulong.Parse(v)),
                "F4" => BitConverter.GetBytes(float.Parse(v)), _ => BitConverter.GetBytes(double.Parse(v)),
            })).ToArray(),
        };

        private string Text(byte[] d) => type switch
        {
            "ASCII" or "JIS8" => Encoding.ASCII.GetString(d),
            "Binary" => string.Join(" ", d.Select(b => "0x" + b.ToString("X2"))),
            "Boolean" => string.Join(" ", d.Select(b => b != 0)),
            "I1" => string.Join(" ", d.Select(b => (sbyte)b)),
            "U1" => string.Join(" ", d),
            _ => string.Join(" ", d.Chunk(formats[type].size).Select(c => BigEndian(c)).Select(c => type switch
            {
                "I2" => BitConverter.ToInt16(c).ToString(), "I4" => BitConverter.ToInt32(c).ToString(), "I8" => BitConverter.ToInt64(c).ToString(),
                "U2" => BitConverter.ToUInt16(c).ToString(), "U4" => BitConverter.ToUInt32(c).ToString(), "U8" => BitConverter.ToUInt64(c).ToString(),
                "F4" => BitConverter.ToSingle(c).ToString(), _ => BitConverter.ToDouble(c).ToString(),
            })),
        };

        internal byte[] ToBytes()
        {
            if (type == "None") return Array.Empty<byte>();
            var data = type == "List" ? items.SelectMany(i => i.ToBytes()).ToArray() : Data();
            int length = type == "List" ? items.Count : data.Length;
            var lengthBytes = BigEndian(BitConverter.GetBytes(length)).SkipWhile((b, i) => b == 0 && i < 3).ToArray();
            return new[] { (byte)(formats[type].code << 2 | lengthBytes.Length) }.Concat(lengthBytes).Concat(data).ToArray();
        }

        internal static SecsValue Parse(byte[] b, ref int at)
        {
            int head = b[at], n = head & 3, length = 0;
            var type = formats.First(f => f.Value.code == head >> 2).Key;
            for (int i = 1; i <= n; i++) length = length << 8 | b[at + i];
            at += 1 + n;
            if (type == "List")
            {
                var list = new List<SecsValue>();
                for (int i = 0; i < length; i++) list.Add(Parse(b, ref at));
                return new SecsValue(type, null, list);
            }
            var text = new SecsValue(type, null, null).Text(b[at..(at + length)]);
            at += length;
            return new SecsValue(type, text, null);
        }

        public XElement ToXElement() => type == "List"
            ? new XElement("List", new XAttribute("Length", items.Count), items.Select(i => i.ToXElement()))
            : new XElement(type, new XAttribute("Length", type == "None" ? 0 : type is "ASCII" or "JIS8" ? text.Length : Values.Length), text);

        public override string ToString() => ToXElement().ToString(SaveOptions.DisableFormatting);
    }

    // One SECS message: stream, function, W-bit, and its SECS-II body.
    public class SecsMessage
    {
        public byte StreamNo { get; set; }
        public byte FunctionNo { get; set; }
        public bool WBit { get; set; }
        public byte[] Body { get; set; } = Array.Empty<byte>();

        public SecsValue GetItemValues()
        {
            int at = 0;
            return Body.Length == 0 ? new SecsValue(new XElement("None")) : SecsValue.Parse(Body, ref at);
        }
    }
}
