// Replacement for System.IO.BACnet (not served by NuGet): the BACnet client quaneno (004) calls. Who-Is/I-Am, ReadProperty,
// ReadPropertyMultiple, WriteProperty (with a priority), SubscribeCOV and COV notifications (ASHRAE 135, own code);
// a confirmed request is matched to its answer by invoke id and sent up to Retries times, Timeout ms each.
using System.Collections.Concurrent;

namespace System.IO.BACnet
{
    public class BacnetClient : IDisposable
    {
        public delegate void IamHandler(BacnetClient sender, BacnetAddress adr, uint deviceId, uint maxAPDU, BacnetSegmentations segmentation, ushort vendorId);
        public delegate void COVNotificationHandler(BacnetClient sender, BacnetAddress adr, byte invokeId, uint subscriberProcessIdentifier,
            BacnetObjectId initiatingDeviceIdentifier, BacnetObjectId monitoredObjectIdentifier, uint timeRemaining, bool needConfirm,
            ICollection<BacnetPropertyValue> values, BacnetMaxSegments maxSegments);

        public event IamHandler OnIam;
        public event COVNotificationHandler OnCOVNotification;
        public int Retries { get; set; } = 3;
        public int Timeout { get; set; } = 1000;
        public uint WritePriority { get; set; }

        private readonly BacnetTransport transport;
        private readonly ConcurrentDictionary<byte, TaskCompletionSource<Reader>> pending = new();
        private int invokeSeq;

        public BacnetClient(BacnetTransport transport)
        {
            this.transport = transport;
        }

        public void Start() => transport.Start(Receive);
        public void Dispose() => transport.Dispose();

        // NPDU version 1, no reply expected; unconfirmed Who-Is without a range.
        public void WhoIs() => transport.Send(new List<byte> { 0x01, 0x00, 0x10, 0x08 }, null);

        public bool ReadPropertyRequest(BacnetAddress adr, BacnetObjectId objectId, BacnetPropertyIds propertyId, out IList<BacnetValue> valueList, byte invokeId = 0)
        {
            var body = new List<byte>();
            Enc.Ctx(body, 0, Enc.ObjectId(objectId));
            Enc.Ctx(body, 1, (uint)propertyId);
            valueList = null;
            var r = Request(adr, BacnetConfirmedServices.SERVICE_CONFIRMED_READ_PROPERTY, body, invokeId);
            if (r == null) return false;
            r.ObjectId();
            r.Unsigned();
            if (r.IsCtx(2)) r.Unsigned();
            r.Head(); // opening tag 3
            valueList = r.Values(3);
            return true;
        }

        public bool ReadPropertyMultipleRequest(BacnetAddress adr, BacnetObjectId objectId, IList<BacnetPropertyReference> propertyIdAndArrayIndex, out IList<BacnetReadAccessResult> values, byte invokeId = 0)
        {
            var body = new List<byte>();
            Enc.Ctx(body, 0, Enc.ObjectId(objectId));
            Enc.Open(body, 1);
            foreach (var p in propertyIdAndArrayIndex)
            {
                Enc.Ctx(body, 0, p.propertyIdentifier);
                if (p.propertyArrayIndex != uint.MaxValue) Enc.Ctx(body, 1, p.propertyArrayIndex);
            }
            Enc.Close(body, 1);
            values = null;
            var r = Request(adr, BacnetConfirmedServices.SERVICE_CONFIRMED_READ_PROP_MULTIPLE, body, invokeId);
            if (r == null) return false;
            values = new List<BacnetReadAccessResult>();
            while (r.More)
            {
                var result = new BacnetReadAccessResult { objectIdentifier = r.ObjectId(), values = new List<BacnetPropertyValue>() };
                r.Head(); // opening tag 1
                while (!r.IsClose(1))
                {
                    var value = new BacnetPropertyValue { property = new BacnetPropertyReference(r.Unsigned(), r.IsCtx(3) ? r.Unsigned() : uint.MaxValue) };
                    value.value = r.Values(r.Head().num); // opening tag 4: the value, 5: the error class and code
                    result.values.Add(value);
                }
                r.Head();
                values.Add(result);
            }
            return true;
        }

        public bool WritePropertyRequest(BacnetAddress adr, BacnetObjectId objectId, BacnetPropertyIds propertyId, IEnumerable<BacnetValue> valueList, byte invokeId = 0)
        {
            var body = new List<byte>();
            Enc.Ctx(body, 0, Enc.ObjectId(objectId));
            Enc.Ctx(body, 1, (uint)propertyId);
            Enc.Open(body, 3);
            foreach (var v in valueList) Enc.App(body, v);
            Enc.Close(body, 3);
            if (WritePriority != 0) Enc.Ctx(body, 4, WritePriority);
            return Request(adr, BacnetConfirmedServices.SERVICE_CONFIRMED_WRITE_PROPERTY, body, invokeId) != null;
        }

        // Without `cancel`, lifetime 0 subscribes for good.
        public bool SubscribeCOVRequest(BacnetAddress adr, BacnetObjectId objectId, uint subscribeId, bool cancel, bool issueConfirmedNotifications, uint lifetime, byte invokeId = 0)
        {
            var body = new List<byte>();
            Enc.Ctx(body, 0, subscribeId);
            Enc.Ctx(body, 1, Enc.ObjectId(objectId));
            if (!cancel)
            {
                Enc.Ctx(body, 2, issueConfirmedNotifications ? 1u : 0u);
                Enc.Ctx(body, 3, lifetime);
            }
            return Request(adr, BacnetConfirmedServices.SERVICE_CONFIRMED_SUBSCRIBE_COV, body, invokeId) != null;
        }

        public void SimpleAckResponse(BacnetAddress adr, BacnetConfirmedServices service, byte invokeId) =>
            transport.Send(new List<byte> { 0x01, 0x00, 0x20, invokeId, (byte)service }, adr);

        // The answer's service data (empty for a simple ACK), or null after an error, reject, abort or the last time-out.
        private Reader Request(BacnetAddress adr, BacnetConfirmedServices service, List<byte> body, byte invokeId)
        {
            if (invokeId == 0) invokeId = (byte)(Interlocked.Increment(ref invokeSeq) % 255 + 1);
            // NPDU: version 1, reply expected; APDU: confirmed request, unsegmented, up to 1476 octets accepted.
            var frame = new List<byte> { 0x01, 0x04, 0x00, 0x05, invokeId, (byte)service };
            frame.AddRange(body);
            for (int attempt = 0; attempt < Math.Max(1, Retries); attempt++)
            {
                var answer = new TaskCompletionSource<Reader>();
                pending[invokeId] = answer;
                transport.Send(frame, adr);
                if (answer.Task.Wait(Timeout)) return answer.Task.Result;
            }
            pending.TryRemove(invokeId, out _);
            return null;
        }

        private void Receive(byte[] b, BacnetAddress source)
        {
            // NPDU: version, control, then destination (DNET, DLEN, DADR), source (SNET, SLEN, SADR) and hop count when present.
            byte control = b[1];
            if ((control & 0x80) != 0) return; // network layer message
            int p = 2;
            if ((control & 0x20) != 0) p += 3 + b[p + 2];
            if ((control & 0x08) != 0) p += 3 + b[p + 2];
            if ((control & 0x20) != 0) p++;
            switch (b[p] >> 4)
            {
                case 0: // confirmed request: only COV notifications come to a client
                    if (b[p + 3] == (byte)BacnetConfirmedServices.SERVICE_CONFIRMED_COV_NOTIFICATION)
                        Notification(source, b[p + 2], true, new Reader(b, p + 4), (BacnetMaxSegments)(b[p + 1] & 0x70));
                    break;
                case 1: // unconfirmed request: I-Am (0), COV notification (2)
                    if (b[p + 1] == 0)
                    {
                        var r = new Reader(b, p + 2);
                        var device = (BacnetObjectId)r.App().Value;
                        uint maxApdu = Convert.ToUInt32(r.App().Value), segmentation = Convert.ToUInt32(r.App().Value);
                        OnIam?.Invoke(this, source, device.instance, maxApdu, (BacnetSegmentations)segmentation, Convert.ToUInt16(r.App().Value));
                    }
                    else if (b[p + 1] == 2)
                        Notification(source, 0, false, new Reader(b, p + 2), BacnetMaxSegments.MAX_SEG0);
                    break;
                case 2: Answer(b[p + 1], new Reader(b, b.Length)); break; // simple ACK
                case 3: Answer(b[p + 1], (b[p] & 0x08) == 0 ? new Reader(b, p + 3) : null); break; // complex ACK; segments are not reassembled
                case 5: case 6: case 7: Answer(b[p + 1], null); break; // error, reject, abort
            }
        }

        private void Answer(byte invokeId, Reader r)
        {
            if (pending.TryRemove(invokeId, out var answer)) answer.TrySetResult(r);
        }

        private void Notification(BacnetAddress source, byte invokeId, bool confirmed, Reader r, BacnetMaxSegments maxSegments)
        {
            uint subscriber = r.Unsigned();
            var device = r.ObjectId();
            var monitored = r.ObjectId();
            uint remaining = r.Unsigned();
            var values = new List<BacnetPropertyValue>();
            r.Head(); // opening tag 4
            while (!r.IsClose(4))
            {
                var value = new BacnetPropertyValue { property = new BacnetPropertyReference(r.Unsigned(), r.IsCtx(1) ? r.Unsigned() : uint.MaxValue) };
                r.Head(); // opening tag 2
                value.value = r.Values(2);
                if (r.IsCtx(3)) r.Unsigned(); // priority
                values.Add(value);
            }
            OnCOVNotification?.Invoke(this, source, invokeId, subscriber, device, monitored, remaining, confirmed, values, maxSegments);
        }
    }
}
