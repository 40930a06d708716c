// Plain stand-in for IEC61850.Common of libiec61850's .NET API (not served): MMS values, types, functional constraints and
// object reference helpers that dxiec61850 calls.
using System.Collections;

namespace IEC61850.Common
{
    public enum MmsType { MMS_ARRAY, MMS_STRUCTURE, MMS_BOOLEAN, MMS_BIT_STRING, MMS_INTEGER, MMS_UNSIGNED, MMS_FLOAT, MMS_OCTET_STRING, MMS_VISIBLE_STRING, MMS_GENERALIZED_TIME, MMS_BINARY_TIME, MMS_BCD, MMS_OBJ_ID, MMS_STRING, MMS_UTC_TIME, MMS_DATA_ACCESS_ERROR }
    public enum FunctionalConstraint { ST, MX, SP, SV, CF, DC, SG, SE, SR, OR, BL, EX, CO, US, MS, RP, BR, LG, GO, ALL = 99, NONE = -1 }
    public enum ACSIClass { ACSI_CLASS_DATA_OBJECT, ACSI_CLASS_DATA_SET, ACSI_CLASS_BRCB, ACSI_CLASS_URCB, ACSI_CLASS_LCB, ACSI_CLASS_LOG, ACSI_CLASS_SGCB, ACSI_CLASS_GoCB, ACSI_CLASS_GsCB, ACSI_CLASS_MSVCB, ACSI_CLASS_USVCB }
    [Flags] public enum TriggerOptions { NONE = 0, DATA_CHANGED = 1, QUALITY_CHANGED = 2, DATA_UPDATE = 4, INTEGRITY = 8, GI = 16 }

    public class MmsValue : IEnumerable
    {
        private readonly MmsType type;
        private readonly object value;
        private readonly List<MmsValue> elements;

        public MmsValue(bool value) : this(MmsType.MMS_BOOLEAN, value) { }
        public MmsValue(int value) : this(MmsType.MMS_INTEGER, (long)value) { }
        public MmsValue(long value) : this(MmsType.MMS_INTEGER, value) { }
        public MmsValue(float value) : this(MmsType.MMS_FLOAT, (double)value) { }
        public MmsValue(double value) : this(MmsType.MMS_FLOAT, value) { }
        public MmsValue(string value) : this(MmsType.MMS_VISIBLE_STRING, value) { }
        internal MmsValue(MmsType type, object value, List<MmsValue> elements = null) { this.type = type; this.value = value; this.elements = elements; }

        public new MmsType GetType() => type;
        public int Size() => elements?.Count ?? 0;
        public MmsValue GetElement(int index) => elements[index];
        public IEnumerator GetEnumerator() => (elements ?? new List<MmsValue>()).GetEnumerator();
        public int ToInt32() => Convert.ToInt32(value);
        public long ToInt64() => Convert.ToInt64(value);
        public float ToFloat() => Convert.ToSingle(value);
        public double ToDouble() => Convert.ToDouble(value);
        public uint BitStringToUInt32() => Convert.ToUInt32(value);
        public override string ToString() => type == MmsType.MMS_BOOLEAN ? ((bool)value ? "true" : "false") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        internal object Value => value;

        public static DateTimeOffset MsTimeToDateTimeOffset(ulong msTime) => DateTimeOffset.FromUnixTimeMilliseconds((long)msTime);
    }

    public class MmsVariableSpecification
    {
        private readonly MmsType type;
        internal MmsVariableSpecification(MmsType type) { this.type = type; }
        public new MmsType GetType() => type;
    }

    public static class ObjectReference
    {
        // "stVal[ST]" -> ST, "[MX]" -> MX
        public static FunctionalConstraint getFC(string reference)
        {
            var open = reference.LastIndexOf('[');
            return open < 0 || !Enum.TryParse(reference[(open + 1)..reference.LastIndexOf(']')], out FunctionalConstraint fc) ? FunctionalConstraint.NONE : fc;
        }

        // "stVal[ST]" -> "stVal"
        public static string getElementName(string reference) => reference.Contains('[') ? reference[..reference.IndexOf('[')] : reference;
    }
}
