// Stand-in BACnet/IP device (devices are not rebuilt), for quaneno (004) runs and tests. It listens on 127.0.0.1 on a free
// UDP port (or the one given) and answers Who-Is (I-Am to the asker), ReadProperty, WriteProperty and SubscribeCOV from an in-memory table
// that the tester sets: per object a Present_Value commanded through a 16-slot Priority_Array over its Relinquish_Default.
// Subscribers get a COV notification on subscribing and whenever the Present_Value changes.
using System.IO.BACnet;

namespace BacnetDevice
{
    public sealed class StandInDevice : IDisposable
    {
        private const uint PresentValue = 85, PriorityArray = 87, RelinquishDefault = 104;

        private sealed class Point
        {
            public readonly BacnetValue?[] Slots = new BacnetValue?[16];
            public BacnetValue Relinquish;
            public BacnetValue Present => Slots.FirstOrDefault(s => s.HasValue) ?? Relinquish;
        }

        private readonly BacnetIpUdpProtocolTransport transport;
        private readonly Dictionary<(BacnetObjectTypes, uint), Point> points = new();
        private readonly List<(BacnetAddress adr, uint process, BacnetObjectId oid, bool confirmed)> subscriptions = new();
        private byte invokeSeq;

        public uint DeviceId { get; }
        public int Port => transport.Port;

        public StandInDevice(uint deviceId, int port = 0)
        {
            DeviceId = deviceId;
            transport = new(port, false, false, 1472, "127.0.0.1");
            transport.Start(Receive);
        }

        // Sets an object's Relinquish_Default (created when new): its Present_Value while no priority is commanded.
        // A plain value is sent with the application tag of its type; a BacnetValue names its own.
        public void Set(BacnetObjectTypes type, uint instance, object value)
        {
            lock (points)
            {
                var oid = new BacnetObjectId(type, instance);
                var point = Find(oid) ?? (points[(type, instance)] = new Point());
                Change(oid, () => point.Relinquish = value is BacnetValue v ? v : new BacnetValue(value));
            }
        }

        public object PresentValueOf(BacnetObjectTypes type, uint instance)
        {
            lock (points) return points[(type, instance)].Present.Value;
        }

        public object[] PrioritiesOf(BacnetObjectTypes type, uint instance)
        {
            lock (points) return points[(type, instance)].Slots.Select(s => s?.Value).ToArray();
        }

        public void Dispose() => transport.Dispose();

        private Point Find(BacnetObjectId oid) => points.GetValueOrDefault((oid.type, oid.instance));

        private void Receive(byte[] b, BacnetAddress source)
        {
            int p = 2; // NPDU version and control: the device takes local traffic only
            if (b[p] == 0x10 && b[p + 1] == 8) // Who-Is
            {
                var iam = new List<byte> { 0x01, 0x00, 0x10, 0x00 };
                Enc.App(iam, new BacnetValue(new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, DeviceId)));
                Enc.App(iam, new BacnetValue(1476u));
                Enc.App(iam, new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, (uint)BacnetSegmentations.SEGMENTATION_NONE));
                Enc.App(iam, new BacnetValue(0u));
                transport.Send(iam, source);
                return;
            }
            if (b[p] >> 4 != 0) return; // only confirmed requests from here on
            byte invokeId = b[p + 2], service = b[p + 3];
            var r = new Reader(b, p + 4);
            lock (points)
            {
                switch ((BacnetConfirmedServices)service)
                {
                    case BacnetConfirmedServices.SERVICE_CONFIRMED_READ_PROPERTY:
                    {
                        var oid = r.ObjectId();
                        uint property = r.Unsigned();
                        var point = Find(oid);
                        IEnumerable<BacnetValue> values = point == null ? null : property switch
                        {
                            PresentValue => new[] { point.Present },
                            PriorityArray => point.Slots.Select(s => s ?? new BacnetValue(null)),
                            RelinquishDefault => new[] { point.Relinquish },
                            _ => null
                        };
                        if (values == null) { Error(source, invokeId, service, point == null); return; }
                        var ack = new List<byte> { 0x01, 0x00, 0x30, invokeId, service };
                        Enc.Ctx(ack, 0, Enc.ObjectId(oid));
                        Enc.Ctx(ack, 1, property);
                        Enc.Open(ack, 3);
                        foreach (var v in values) Enc.App(ack, v);
                        Enc.Close(ack, 3);
                        transport.Send(ack, source);
                        break;
                    }
                    case BacnetConfirmedServices.SERVICE_CONFIRMED_WRITE_PROPERTY:
                    {
                        var oid = r.ObjectId();
                        uint property = r.Unsigned();
                        if (r.IsCtx(2)) r.Unsigned();
                        r.Head();
                        var value = r.Values(3)[0];
                        uint priority = r.IsCtx(4) ? r.Unsigned() : 16;
                        var point = Find(oid);
                        if (point == null || property is not (PresentValue or RelinquishDefault)) { Error(source, invokeId, service, point == null); return; }
                        Console.WriteLine($"WRITE {(uint)oid.type}.{oid.instance}[{(property == RelinquishDefault ? "relinquish" : priority)}]={value}");
                        if (property == RelinquishDefault) Change(oid, () => point.Relinquish = value);
                        else Change(oid, () => point.Slots[priority - 1] = value.Tag == BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL ? null : value);
                        SimpleAck(source, invokeId, service);
                        break;
                    }
                    case BacnetConfirmedServices.SERVICE_CONFIRMED_SUBSCRIBE_COV:
                    {
                        uint process = r.Unsigned();
                        var oid = r.ObjectId();
                        if (Find(oid) == null) { Error(source, invokeId, service, true); return; }
                        subscriptions.RemoveAll(s => s.adr.Equals(source) && s.process == process);
                        bool subscribe = r.IsCtx(2);
                        var subscription = (source, process, oid, subscribe && r.Unsigned() != 0);
                        if (subscribe) subscriptions.Add(subscription);
                        SimpleAck(source, invokeId, service);
                        if (subscribe) Notify(subscription);
                        break;
                    }
                    default: // reject: unrecognized service
                        transport.Send(new List<byte> { 0x01, 0x00, 0x60, invokeId, 9 }, source);
                        break;
                }
            }
        }

        private void Change(BacnetObjectId oid, Action change)
        {
            var point = Find(oid);
            var before = point.Present;
            change();
            if (!Equals(before.Value, point.Present.Value))
                foreach (var s in subscriptions.Where(s => s.oid.Equals(oid)).ToList()) Notify(s);
        }

        // COV notification: Present_Value and Status_Flags (all clear), confirmed or not as subscribed.
        private void Notify((BacnetAddress adr, uint process, BacnetObjectId oid, bool confirmed) s)
        {
            var n = s.confirmed ? new List<byte> { 0x01, 0x04, 0x00, 0x05, ++invokeSeq, 0x01 } : new List<byte> { 0x01, 0x00, 0x10, 0x02 };
            Enc.Ctx(n, 0, s.process);
            Enc.Ctx(n, 1, Enc.ObjectId(new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, DeviceId)));
            Enc.Ctx(n, 2, Enc.ObjectId(s.oid));
            Enc.Ctx(n, 3, 0u);
            Enc.Open(n, 4);
            Enc.Ctx(n, 0, PresentValue);
            Enc.Open(n, 2);
            Enc.App(n, Find(s.oid).Present);
            Enc.Close(n, 2);
            Enc.Ctx(n, 0, 111u);
            Enc.Open(n, 2);
            Enc.App(n, new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_BIT_STRING, new byte[] { 4, 0 }));
            Enc.Close(n, 2);
            Enc.Close(n, 4);
            transport.Send(n, s.adr);
        }

        private void SimpleAck(BacnetAddress adr, byte invokeId, byte service) =>
            transport.Send(new List<byte> { 0x01, 0x00, 0x20, invokeId, service }, adr);

        // Error: class object / unknown-object, or class property / unknown-property (write-access-denied on a write).
        private void Error(BacnetAddress adr, byte invokeId, byte service, bool unknownObject)
        {
            var e = new List<byte> { 0x01, 0x00, 0x50, invokeId, service };
            Enc.App(e, new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, unknownObject ? 1u : 2u));
            Enc.App(e, new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED,
                unknownObject ? 31u : service == (byte)BacnetConfirmedServices.SERVICE_CONFIRMED_WRITE_PROPERTY ? 40u : 32u));
            transport.Send(e, adr);
        }
    }
}
