// Replacement for System.IO.BACnet (not served by NuGet): BACnet tag encoding (ASHRAE 135 clause 20.2), own code.
using System.Buffers.Binary;
using System.Text;

namespace System.IO.BACnet
{
    internal static class Enc
    {
        public static void Head(List<byte> b, int num, bool ctx, int len)
        {
            byte x = (byte)(num << 4 | (ctx ? 8 : 0));
            if (len < 5) b.Add((byte)(x | len));
            else if (len < 254) b.AddRange(new[] { (byte)(x | 5), (byte)len });
            else b.AddRange(new[] { (byte)(x | 5), (byte)254, (byte)(len >> 8), (byte)len });
        }

        public static byte[] Unsigned(uint v)
        {
            var r = new byte[v < 0x100 ? 1 : v < 0x10000 ? 2 : v < 0x1000000 ? 3 : 4];
            for (int i = r.Length - 1; i >= 0; i--, v >>= 8) r[i] = (byte)v;
            return r;
        }

        public static byte[] Signed(int v)
        {
            var r = new byte[v >= -0x80 && v < 0x80 ? 1 : v >= -0x8000 && v < 0x8000 ? 2 : v >= -0x800000 && v < 0x800000 ? 3 : 4];
            for (int i = r.Length - 1; i >= 0; i--, v >>= 8) r[i] = (byte)v;
            return r;
        }

        public static byte[] ObjectId(BacnetObjectId o) => BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness((uint)o.type << 22 | o.instance & 0x3FFFFF));

        public static void Ctx(List<byte> b, int num, byte[] data)
        {
            Head(b, num, true, data.Length);
            b.AddRange(data);
        }

        public static void Ctx(List<byte> b, int num, uint v) => Ctx(b, num, Unsigned(v));
        public static void Open(List<byte> b, int num) => b.Add((byte)(num << 4 | 0x0E));
        public static void Close(List<byte> b, int num) => b.Add((byte)(num << 4 | 0x0F));

        public static void App(List<byte> b, BacnetValue v)
        {
            byte[] d;
            switch (v.Tag)
            {
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL: b.Add(0x00); return;
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN: b.Add((byte)(Convert.ToBoolean(v.Value) ? 0x11 : 0x10)); return;
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT:
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED: d = Unsigned(Convert.ToUInt32(v.Value)); break;
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT: d = Signed(Convert.ToInt32(v.Value)); break;
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL: d = new byte[4]; BinaryPrimitives.WriteSingleBigEndian(d, Convert.ToSingle(v.Value)); break;
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_DOUBLE: d = new byte[8]; BinaryPrimitives.WriteDoubleBigEndian(d, Convert.ToDouble(v.Value)); break;
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING: d = [0, .. Encoding.UTF8.GetBytes(Convert.ToString(v.Value))]; break; // charset 0 = UTF-8
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_OBJECT_ID: d = ObjectId((BacnetObjectId)v.Value); break;
                default: d = (byte[])v.Value; break;
            }
            Head(b, (int)v.Tag, false, d.Length);
            b.AddRange(d);
        }
    }

    internal sealed class Reader
    {
        private readonly byte[] b;
        private int p;

        public Reader(byte[] buffer, int offset)
        {
            b = buffer;
            p = offset;
        }

        public bool More => p < b.Length;

        // Tag header: number, context class, length (or boolean value); kind 6 = opening, 7 = closing tag.
        public (int num, bool ctx, int len, int kind) Head(bool peek = false)
        {
            int q = p;
            byte x = b[q++];
            int num = x >> 4, len = x & 7, kind = 0;
            if (num == 15) num = b[q++];
            bool ctx = (x & 8) != 0;
            if (ctx && len >= 6) { kind = len; len = 0; }
            else if (len == 5)
            {
                len = b[q++];
                if (len == 254) { len = b[q] << 8 | b[q + 1]; q += 2; }
                else if (len == 255) { len = (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(q)); q += 4; }
            }
            if (!peek) p = q;
            return (num, ctx, len, kind);
        }

        public bool IsClose(int num) { var h = Head(true); return h.kind == 7 && h.num == num; }
        public bool IsCtx(int num) { if (!More) return false; var h = Head(true); return h.ctx && h.kind == 0 && h.num == num; }

        public uint Unsigned(int len)
        {
            uint v = 0;
            for (int i = 0; i < len; i++) v = v << 8 | b[p++];
            return v;
        }

        public uint Unsigned() => Unsigned(Head().len);

        public BacnetObjectId ObjectId()
        {
            uint v = Unsigned();
            return new BacnetObjectId((BacnetObjectTypes)(v >> 22), v & 0x3FFFFF);
        }

        public BacnetValue App()
        {
            var (num, _, len, _) = Head();
            var tag = (BacnetApplicationTags)num;
            object v;
            switch (tag)
            {
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL: v = null; len = 0; break;
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN: v = len != 0; len = 0; break;
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT:
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED: v = Unsigned(len); len = 0; break;
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT:
                    long s = len == 0 ? 0 : (sbyte)b[p];
                    for (int i = 1; i < len; i++) s = s << 8 | b[p + i];
                    v = (int)s;
                    break;
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL: v = BinaryPrimitives.ReadSingleBigEndian(b.AsSpan(p)); break;
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_DOUBLE: v = BinaryPrimitives.ReadDoubleBigEndian(b.AsSpan(p)); break;
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING: v = Encoding.UTF8.GetString(b, p + 1, len - 1); break;
                case BacnetApplicationTags.BACNET_APPLICATION_TAG_OBJECT_ID:
                    uint o = Unsigned(len);
                    v = new BacnetObjectId((BacnetObjectTypes)(o >> 22), o & 0x3FFFFF);
                    len = 0;
                    break;
                default: v = b[p..(p + len)]; break;
            }
            p += len;
            return new BacnetValue(tag, v);
        }

        // Application values up to the closing tag `num`, which is consumed.
        public List<BacnetValue> Values(int num)
        {
            var l = new List<BacnetValue>();
            while (!IsClose(num)) l.Add(App());
            Head();
            return l;
        }
    }
}
