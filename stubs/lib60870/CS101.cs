// Replacement for lib60870's CS101 application layer: ASDU decoding of the monitor types and encoding of the commands dxiec104 calls.
namespace lib60870.CS101
{
    public enum TypeID
    {
        M_SP_NA_1 = 1, M_DP_NA_1 = 3, M_ST_NA_1 = 5, M_ME_NA_1 = 9, M_ME_NB_1 = 11, M_ME_NC_1 = 13, M_IT_NA_1 = 15,
        M_SP_TB_1 = 30, M_DP_TB_1 = 31, M_ST_TB_1 = 32, M_ME_TD_1 = 34, M_ME_TE_1 = 35, M_ME_TF_1 = 36, M_IT_TB_1 = 37,
        C_SC_NA_1 = 45, C_DC_NA_1 = 46, C_SE_NA_1 = 48, C_SE_NB_1 = 49, C_SE_NC_1 = 50, C_IC_NA_1 = 100
    }

    public enum CauseOfTransmission
    {
        ACTIVATION = 6, ACTIVATION_CON = 7, DEACTIVATION_CON = 9, ACTIVATION_TERMINATION = 10, INTERROGATED_BY_STATION = 20,
        UNKNOWN_TYPE_ID = 44, UNKNOWN_CAUSE_OF_TRANSMISSION = 45, UNKNOWN_COMMON_ADDRESS_OF_ASDU = 46, UNKNOWN_INFORMATION_OBJECT_ADDRESS = 47
    }

    public static class QualifierOfInterrogation
    {
        public const byte STATION = 20;
    }

    public class ApplicationLayerParameters
    {
        public int SizeOfCOT { get; set; } = 2;
        public int OA { get; set; }
    }

    public delegate bool ASDUReceivedHandler(object parameter, ASDU asdu);

    // ASDU: type, VSQ (SQ + number), COT (1 or 2 octets), CA (2 octets), information objects with 3-octet IOA
    public class ASDU
    {
        private readonly byte[] msg;
        private readonly int objects;
        private readonly bool sequence;

        public TypeID TypeId { get; }
        public int NumberOfElements { get; }
        public CauseOfTransmission Cot { get; }
        public bool IsNegative { get; }
        public int Ca { get; }

        internal ASDU(ApplicationLayerParameters parameters, byte[] msg)
        {
            this.msg = msg;
            TypeId = (TypeID)msg[0];
            sequence = (msg[1] & 0x80) != 0;
            NumberOfElements = msg[1] & 0x7f;
            Cot = (CauseOfTransmission)(msg[2] & 0x3f);
            IsNegative = (msg[2] & 0x40) != 0;
            int ca = 2 + parameters.SizeOfCOT;
            Ca = msg[ca] | msg[ca + 1] << 8;
            objects = ca + 2;
        }

        public InformationObject GetElement(int index)
        {
            int size = TypeId switch
            {
                TypeID.M_SP_NA_1 or TypeID.M_DP_NA_1 => 1, TypeID.M_ST_NA_1 => 2, TypeID.M_ME_NA_1 or TypeID.M_ME_NB_1 => 3,
                TypeID.M_ME_NC_1 or TypeID.M_IT_NA_1 => 5, TypeID.M_SP_TB_1 or TypeID.M_DP_TB_1 => 8, TypeID.M_ST_TB_1 => 9,
                TypeID.M_ME_TD_1 or TypeID.M_ME_TE_1 => 10, TypeID.M_ME_TF_1 or TypeID.M_IT_TB_1 => 12,
                _ => throw new NotSupportedException($"Type {TypeId} has no element decoder")
            };
            int p = sequence ? objects + 3 + index * size : objects + index * (3 + size) + 3;
            int ioa = sequence ? Ioa(objects) + index : Ioa(p - 3);
            InformationObject io = TypeId switch
            {
                TypeID.M_SP_NA_1 => new SinglePointInformation(msg, p),
                TypeID.M_SP_TB_1 => new SinglePointWithCP56Time2a(msg, p),
                TypeID.M_DP_NA_1 => new DoublePointInformation(msg, p),
                TypeID.M_DP_TB_1 => new DoublePointWithCP56Time2a(msg, p),
                TypeID.M_ST_NA_1 => new StepPositionInformation(msg, p),
                TypeID.M_ST_TB_1 => new StepPositionWithCP56Time2a(msg, p),
                TypeID.M_ME_NA_1 => new MeasuredValueNormalized(msg, p),
                TypeID.M_ME_TD_1 => new MeasuredValueNormalizedWithCP56Time2a(msg, p),
                TypeID.M_ME_NB_1 => new MeasuredValueScaled(msg, p),
                TypeID.M_ME_TE_1 => new MeasuredValueScaledWithCP56Time2a(msg, p),
                TypeID.M_ME_NC_1 => new MeasuredValueShort(msg, p),
                TypeID.M_ME_TF_1 => new MeasuredValueShortWithCP56Time2a(msg, p),
                TypeID.M_IT_NA_1 => new IntegratedTotals(msg, p),
                _ => new IntegratedTotalsWithCP56Time2a(msg, p)
            };
            io.ObjectAddress = ioa;
            return io;
        }

        private int Ioa(int p) => msg[p] | msg[p + 1] << 8 | msg[p + 2] << 16;

        internal static byte[] Encode(ApplicationLayerParameters parameters, TypeID type, CauseOfTransmission cot, int ca, int ioa, byte[] element)
        {
            List<byte> b = new List<byte> { (byte)type, 1, (byte)cot };
            if (parameters.SizeOfCOT == 2) b.Add((byte)parameters.OA);
            b.AddRange(new[] { (byte)ca, (byte)(ca >> 8), (byte)ioa, (byte)(ioa >> 8), (byte)(ioa >> 16) });
            b.AddRange(element);
            return b.ToArray();
        }
    }

    public class InformationObject
    {
        public int ObjectAddress { get; internal set; }

        internal virtual (TypeID, byte[]) Encode() => throw new NotSupportedException($"{GetType().Name} is not a command");
    }

    public enum DoublePointValue { INTERMEDIATE = 0, OFF = 1, ON = 2, INDETERMINATE = 3 }

    public class SinglePointInformation : InformationObject
    {
        public bool Value { get; }
        internal SinglePointInformation(byte[] b, int p) { Value = (b[p] & 1) != 0; }
    }

    public class SinglePointWithCP56Time2a : SinglePointInformation
    {
        public CP56Time2a Timestamp { get; }
        internal SinglePointWithCP56Time2a(byte[] b, int p) : base(b, p) { Timestamp = new CP56Time2a(b, p + 1); }
    }

    public class DoublePointInformation : InformationObject
    {
        public DoublePointValue Value { get; }
        internal DoublePointInformation(byte[] b, int p) { Value = (DoublePointValue)(b[p] & 3); }
    }

    public class DoublePointWithCP56Time2a : DoublePointInformation
    {
        public CP56Time2a Timestamp { get; }
        internal DoublePointWithCP56Time2a(byte[] b, int p) : base(b, p) { Timestamp = new CP56Time2a(b, p + 1); }
    }

    public class StepPositionInformation : InformationObject
    {
        public int Value { get; }
        internal StepPositionInformation(byte[] b, int p) { Value = (sbyte)(b[p] << 1) >> 1; }  // 7-bit signed VTI
    }

    public class StepPositionWithCP56Time2a : StepPositionInformation
    {
        public CP56Time2a Timestamp { get; }
        internal StepPositionWithCP56Time2a(byte[] b, int p) : base(b, p) { Timestamp = new CP56Time2a(b, p + 2); }
    }

    public class MeasuredValueNormalizedWithoutQuality : InformationObject
    {
        public float NormalizedValue { get; }
        internal MeasuredValueNormalizedWithoutQuality(byte[] b, int p) { NormalizedValue = BitConverter.ToInt16(b, p) / 32768f; }
    }

    public class MeasuredValueNormalized : MeasuredValueNormalizedWithoutQuality
    {
        internal MeasuredValueNormalized(byte[] b, int p) : base(b, p) { }
    }

    public class MeasuredValueNormalizedWithCP56Time2a : MeasuredValueNormalized
    {
        public CP56Time2a Timestamp { get; }
        internal MeasuredValueNormalizedWithCP56Time2a(byte[] b, int p) : base(b, p) { Timestamp = new CP56Time2a(b, p + 3); }
    }

    public class MeasuredValueScaled : InformationObject
    {
        public ScaledValue ScaledValue { get; }
        internal MeasuredValueScaled(byte[] b, int p) { ScaledValue = new ScaledValue(BitConverter.ToInt16(b, p)); }
    }

    public class MeasuredValueScaledWithCP56Time2a : MeasuredValueScaled
    {
        public CP56Time2a Timestamp { get; }
        internal MeasuredValueScaledWithCP56Time2a(byte[] b, int p) : base(b, p) { Timestamp = new CP56Time2a(b, p + 3); }
    }

    public class MeasuredValueShort : InformationObject
    {
        public float Value { get; }
        internal MeasuredValueShort(byte[] b, int p) { Value = BitConverter.ToSingle(b, p); }
    }

    public class MeasuredValueShortWithCP56Time2a : MeasuredValueShort
    {
        public CP56Time2a Timestamp { get; }
        internal MeasuredValueShortWithCP56Time2a(byte[] b, int p) : base(b, p) { Timestamp = new CP56Time2a(b, p + 5); }
    }

    public class IntegratedTotals : InformationObject
    {
        public BinaryCounterReading BCR { get; }
        internal IntegratedTotals(byte[] b, int p) { BCR = new BinaryCounterReading { Value = BitConverter.ToInt32(b, p) }; }
    }

    public class IntegratedTotalsWithCP56Time2a : IntegratedTotals
    {
        public CP56Time2a Timestamp { get; }
        internal IntegratedTotalsWithCP56Time2a(byte[] b, int p) : base(b, p) { Timestamp = new CP56Time2a(b, p + 5); }
    }

    // Commands: S/E bit 7 (1 = select), QU bits 2-6 for single/double commands, QL bits 0-6 for set points
    public class SingleCommand : InformationObject
    {
        private readonly bool command;
        private readonly int qu;
        public bool Select { get; set; }

        public SingleCommand(int ioa, bool command, bool selectCommand, int qu)
        {
            ObjectAddress = ioa; this.command = command; Select = selectCommand; this.qu = qu;
        }

        internal override (TypeID, byte[]) Encode() =>
            (TypeID.C_SC_NA_1, new[] { (byte)((command ? 1 : 0) | (qu & 0x1f) << 2 | (Select ? 0x80 : 0)) });
    }

    public class DoubleCommand : InformationObject
    {
        private readonly int command, qu;
        private readonly bool select;

        public DoubleCommand(int ioa, int command, bool select, int quality)
        {
            ObjectAddress = ioa; this.command = command; this.select = select; qu = quality;
        }

        internal override (TypeID, byte[]) Encode() =>
            (TypeID.C_DC_NA_1, new[] { (byte)((command & 3) | (qu & 0x1f) << 2 | (select ? 0x80 : 0)) });
    }

    public class SetpointCommandQualifier
    {
        internal readonly byte encoded;

        public SetpointCommandQualifier(byte encodedValue) { encoded = encodedValue; }
    }

    public class SetpointCommandNormalized : InformationObject
    {
        private readonly short value;
        private readonly SetpointCommandQualifier qos;

        public SetpointCommandNormalized(int ioa, float value, SetpointCommandQualifier qos)
        {
            ObjectAddress = ioa; this.value = (short)Math.Clamp(Math.Round(value * 32768.0), short.MinValue, short.MaxValue); this.qos = qos;
        }

        internal override (TypeID, byte[]) Encode() => (TypeID.C_SE_NA_1, [.. BitConverter.GetBytes(value), qos.encoded]);
    }

    public class SetpointCommandScaled : InformationObject
    {
        private readonly ScaledValue value;
        private readonly SetpointCommandQualifier qos;

        public SetpointCommandScaled(int ioa, ScaledValue value, SetpointCommandQualifier qos)
        {
            ObjectAddress = ioa; this.value = value; this.qos = qos;
        }

        internal override (TypeID, byte[]) Encode() => (TypeID.C_SE_NB_1, [.. BitConverter.GetBytes(value.ShortValue), qos.encoded]);
    }

    public class SetpointCommandShort : InformationObject
    {
        private readonly float value;
        private readonly SetpointCommandQualifier qos;

        public SetpointCommandShort(int ioa, float value, SetpointCommandQualifier qos)
        {
            ObjectAddress = ioa; this.value = value; this.qos = qos;
        }

        internal override (TypeID, byte[]) Encode() => (TypeID.C_SE_NC_1, [.. BitConverter.GetBytes(value), qos.encoded]);
    }
}
