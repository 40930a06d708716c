// Replacement for System.IO.BACnet (not served by NuGet): the types quaneno (004) uses. Numbers follow the BACnet standard (ASHRAE 135).
using System.Net;

namespace System.IO.BACnet
{
    public enum BacnetObjectTypes : uint
    {
        OBJECT_ANALOG_INPUT, OBJECT_ANALOG_OUTPUT, OBJECT_ANALOG_VALUE, OBJECT_BINARY_INPUT, OBJECT_BINARY_OUTPUT, OBJECT_BINARY_VALUE,
        OBJECT_CALENDAR, OBJECT_COMMAND, OBJECT_DEVICE, OBJECT_EVENT_ENROLLMENT, OBJECT_FILE, OBJECT_GROUP, OBJECT_LOOP,
        OBJECT_MULTI_STATE_INPUT, OBJECT_MULTI_STATE_OUTPUT, OBJECT_NOTIFICATION_CLASS, OBJECT_PROGRAM, OBJECT_SCHEDULE, OBJECT_AVERAGING,
        OBJECT_MULTI_STATE_VALUE, OBJECT_TRENDLOG, OBJECT_LIFE_SAFETY_POINT, OBJECT_LIFE_SAFETY_ZONE, OBJECT_ACCUMULATOR,
        OBJECT_PULSE_CONVERTER, OBJECT_EVENT_LOG, OBJECT_GLOBAL_GROUP, OBJECT_TREND_LOG_MULTIPLE, OBJECT_LOAD_CONTROL,
        OBJECT_STRUCTURED_VIEW, OBJECT_ACCESS_DOOR, OBJECT_TIMER, OBJECT_ACCESS_CREDENTIAL, OBJECT_ACCESS_POINT, OBJECT_ACCESS_RIGHTS,
        OBJECT_ACCESS_USER, OBJECT_ACCESS_ZONE, OBJECT_CREDENTIAL_DATA_INPUT, OBJECT_NETWORK_SECURITY, OBJECT_BITSTRING_VALUE,
        OBJECT_CHARACTERSTRING_VALUE, OBJECT_DATE_PATTERN_VALUE, OBJECT_DATE_VALUE, OBJECT_DATETIME_PATTERN_VALUE, OBJECT_DATETIME_VALUE,
        OBJECT_INTEGER_VALUE, OBJECT_LARGE_ANALOG_VALUE, OBJECT_OCTETSTRING_VALUE, OBJECT_POSITIVE_INTEGER_VALUE,
        OBJECT_TIME_PATTERN_VALUE, OBJECT_TIME_VALUE, OBJECT_NOTIFICATION_FORWARDER, OBJECT_ALERT_ENROLLMENT, OBJECT_CHANNEL,
        OBJECT_LIGHTING_OUTPUT, OBJECT_BINARY_LIGHTING_OUTPUT, OBJECT_NETWORK_PORT, OBJECT_ELEVATOR_GROUP, OBJECT_ESCALATOR, OBJECT_LIFT
    }

    public enum BacnetPropertyIds : uint
    {
        PROP_ALL = 8, PROP_OBJECT_LIST = 76, PROP_PRESENT_VALUE = 85, PROP_PRIORITY_ARRAY = 87
    }

    public enum BacnetApplicationTags
    {
        BACNET_APPLICATION_TAG_NULL, BACNET_APPLICATION_TAG_BOOLEAN, BACNET_APPLICATION_TAG_UNSIGNED_INT, BACNET_APPLICATION_TAG_SIGNED_INT,
        BACNET_APPLICATION_TAG_REAL, BACNET_APPLICATION_TAG_DOUBLE, BACNET_APPLICATION_TAG_OCTET_STRING, BACNET_APPLICATION_TAG_CHARACTER_STRING,
        BACNET_APPLICATION_TAG_BIT_STRING, BACNET_APPLICATION_TAG_ENUMERATED, BACNET_APPLICATION_TAG_DATE, BACNET_APPLICATION_TAG_TIME,
        BACNET_APPLICATION_TAG_OBJECT_ID
    }

    public enum BacnetConfirmedServices : byte
    {
        SERVICE_CONFIRMED_COV_NOTIFICATION = 1, SERVICE_CONFIRMED_SUBSCRIBE_COV = 5, SERVICE_CONFIRMED_READ_PROPERTY = 12,
        SERVICE_CONFIRMED_READ_PROP_MULTIPLE = 14, SERVICE_CONFIRMED_WRITE_PROPERTY = 15
    }

    public enum BacnetSegmentations : uint { SEGMENTATION_BOTH, SEGMENTATION_TRANSMIT, SEGMENTATION_RECEIVE, SEGMENTATION_NONE }

    public enum BacnetMaxSegments : byte { MAX_SEG0 = 0 }

    public struct BacnetObjectId
    {
        public BacnetObjectTypes type;
        public uint instance;

        public BacnetObjectId(BacnetObjectTypes type, uint instance)
        {
            this.type = type;
            this.instance = instance;
        }

        public override string ToString() => type + ":" + instance;
    }

    public struct BacnetValue
    {
        public BacnetApplicationTags Tag;
        public object Value;

        public BacnetValue(BacnetApplicationTags tag, object value)
        {
            Tag = tag;
            Value = value;
        }

        // The application tag follows the value's .NET type.
        public BacnetValue(object value) : this(value switch
        {
            null => BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL,
            bool => BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN,
            byte or ushort or uint or ulong => BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT,
            sbyte or short or int or long => BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT,
            float => BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL,
            double => BacnetApplicationTags.BACNET_APPLICATION_TAG_DOUBLE,
            string => BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING,
            BacnetObjectId => BacnetApplicationTags.BACNET_APPLICATION_TAG_OBJECT_ID,
            Enum => BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED,
            _ => BacnetApplicationTags.BACNET_APPLICATION_TAG_OCTET_STRING
        }, value)
        {
        }

        public override string ToString() => Value?.ToString() ?? "null";
    }

    public struct BacnetPropertyReference
    {
        public uint propertyIdentifier;
        public uint propertyArrayIndex;

        public BacnetPropertyReference(uint id, uint arrayIndex)
        {
            propertyIdentifier = id;
            propertyArrayIndex = arrayIndex;
        }
    }

    public struct BacnetPropertyValue
    {
        public BacnetPropertyReference property;
        public IList<BacnetValue> value;
    }

    public struct BacnetReadAccessResult
    {
        public BacnetObjectId objectIdentifier;
        public IList<BacnetPropertyValue> values;
    }

    // A BACnet/IP station: its UDP end point.
    public class BacnetAddress
    {
        public readonly IPEndPoint EndPoint;

        public BacnetAddress(IPEndPoint endPoint)
        {
            EndPoint = endPoint;
        }

        public override bool Equals(object obj) => obj is BacnetAddress a && a.EndPoint.Equals(EndPoint);
        public override int GetHashCode() => EndPoint.GetHashCode();
        public override string ToString() => EndPoint.ToString();
    }
}
