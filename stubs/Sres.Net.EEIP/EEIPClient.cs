// Sres.Net.EEIP replacement: an EtherNet/IP scanner. Explicit messaging: a registered TCP session and Get_Attribute_Single
// sent unconnected (SendRRData). Implicit messaging: Forward_Open of a class-1 point-to-point I/O connection to the
// assembly instances O_T_InstanceID / T_O_InstanceID, with the T->O packets asked to this client's own UDP port
// (sockaddr item); T->O data lands in T_O_IOData, O_T_IOData goes out every RequestedPacketRate_O_T microseconds to the
// target's UDP port 2222, or to the port of the O->T sockaddr item of the Forward_Open reply when the target sends one.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Sres.Net.EEIP
{
    public enum RealTimeFormat { Modeless, ZeroLength, Heartbeat, Header32Bit }
    public enum Priority { Low, High, Scheduled, Urgent }
    public enum ConnectionType { Null, Multicast, Point_to_Point }

    public class EEIPClient
    {
        private const int TargetUdpPort = 2222;
        private TcpClient tcp;
        private NetworkStream stream;
        private uint session, otConnectionId, toConnectionId, sequence;
        private ushort connectionSerial;
        private UdpClient udp;
        private Timer sender;
        private byte[] replyItems = new byte[0];

        public string IPAddress { get; set; }
        public ushort TCPPort { get; set; } = 44818;
        public uint O_T_InstanceID { get; set; }
        public uint T_O_InstanceID { get; set; }
        public ushort O_T_Length { get; set; }
        public ushort T_O_Length { get; set; }
        public RealTimeFormat O_T_RealTimeFormat { get; set; }
        public RealTimeFormat T_O_RealTimeFormat { get; set; }
        public bool O_T_OwnerRedundant { get; set; }
        public bool T_O_OwnerRedundant { get; set; }
        public Priority O_T_Priority { get; set; }
        public Priority T_O_Priority { get; set; }
        public bool O_T_VariableLength { get; set; }
        public bool T_O_VariableLength { get; set; }
        public ConnectionType O_T_ConnectionType { get; set; }
        public ConnectionType T_O_ConnectionType { get; set; }
        public uint RequestedPacketRate_O_T { get; set; } = 500000;
        public uint RequestedPacketRate_T_O { get; set; } = 500000;
        public byte[] O_T_IOData { get; set; } = new byte[0];
        public byte[] T_O_IOData { get; set; } = new byte[0];

        private byte[] Command(ushort command, byte[] data)
        {
            var f = new byte[24 + data.Length];
            BinaryPrimitives.WriteUInt16LittleEndian(f, command);
            BinaryPrimitives.WriteUInt16LittleEndian(f.AsSpan(2), (ushort)data.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(4), session);
            data.CopyTo(f, 24);
            stream.Write(f);
            if (command == 0x66) return null;
            var head = new byte[24];
            stream.ReadExactly(head);
            var body = new byte[BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(2))];
            stream.ReadExactly(body);
            uint status = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(8));
            if (status != 0) throw new CIPException($"EtherNet/IP encapsulation status 0x{status:X}");
            session = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4));
            return body;
        }

        public uint RegisterSession()
        {
            tcp = new TcpClient();
            tcp.Connect(IPAddress, TCPPort);
            stream = tcp.GetStream();
            stream.ReadTimeout = 5000;
            session = 0;
            Command(0x65, new byte[] { 1, 0, 0, 0 });
            return session;
        }

        public void UnRegisterSession()
        {
            if (stream != null) Command(0x66, new byte[0]);
            tcp?.Dispose();
            (tcp, stream) = (null, null);
        }

        // One unconnected CIP request (service, path, data; extra CPF items after the data item); returns the reply data.
        private byte[] Request(byte service, byte[] path, byte[] data, byte[] items = null)
        {
            var cip = new byte[] { service, (byte)(path.Length / 2) }.Concat(path).Concat(data).ToArray();
            var rr = new byte[16 + cip.Length];
            rr[4] = 10; rr[6] = (byte)(items == null ? 2 : 3); rr[12] = 0xB2;
            BinaryPrimitives.WriteUInt16LittleEndian(rr.AsSpan(14), (ushort)cip.Length);
            cip.CopyTo(rr, 16);
            var reply = Command(0x6F, rr.Concat(items ?? new byte[0]).ToArray());
            int at = 8 + 4 + BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(10)) + 2;
            var r = reply[(at + 2)..(at + 2 + BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(at)))];
            replyItems = reply[(at + 2 + r.Length)..];
            if (r[2] != 0) throw new CIPException($"CIP general status 0x{r[2]:X2}");
            return r[(4 + r[3] * 2)..];
        }

        private static IEnumerable<byte> Segment(byte type, uint id) =>
            id < 256 ? new[] { type, (byte)id } : new byte[] { (byte)(type + 1), 0, (byte)id, (byte)(id >> 8) };

        public byte[] GetAttributeSingle(int classId, int instanceId, int attributeId) =>
            Request(0x0E, Segment(0x20, (uint)classId).Concat(Segment(0x24, (uint)instanceId)).Concat(Segment(0x30, (uint)attributeId)).ToArray(), new byte[0]);

        // Size of an assembly instance's data (attribute 3).
        public ushort Detect_O_T_Length() => (ushort)GetAttributeSingle(0x04, (int)O_T_InstanceID, 3).Length;
        public ushort Detect_T_O_Length() => (ushort)GetAttributeSingle(0x04, (int)T_O_InstanceID, 3).Length;

        private static ushort NetworkParameters(bool redundant, ConnectionType type, Priority priority, bool variable, int size) =>
            (ushort)((redundant ? 0x8000 : 0) | (int)type << 13 | (int)priority << 10 | (variable ? 0x200 : 0) | size & 0x1FF);

        private int HeaderSize(RealTimeFormat f) => 2 + (f == RealTimeFormat.Header32Bit ? 4 : 0);

        public void ForwardOpen()
        {
            udp = new UdpClient(new IPEndPoint(System.Net.IPAddress.Any, 0));
            toConnectionId = (uint)Random.Shared.Next();
            connectionSerial = (ushort)Random.Shared.Next();
            var d = new List<byte> { 0x0A, 0x0E, 0, 0, 0, 0 };
            d.AddRange(BitConverter.GetBytes(toConnectionId));
            d.AddRange(BitConverter.GetBytes(connectionSerial));
            d.AddRange(new byte[] { 0x4D, 0, 1, 0, 0, 0, 2, 0, 0, 0 });
            d.AddRange(BitConverter.GetBytes(RequestedPacketRate_O_T));
            d.AddRange(BitConverter.GetBytes(NetworkParameters(O_T_OwnerRedundant, O_T_ConnectionType, O_T_Priority, O_T_VariableLength, O_T_Length + HeaderSize(O_T_RealTimeFormat))));
            d.AddRange(BitConverter.GetBytes(RequestedPacketRate_T_O));
            d.AddRange(BitConverter.GetBytes(NetworkParameters(T_O_OwnerRedundant, T_O_ConnectionType, T_O_Priority, T_O_VariableLength, T_O_Length + HeaderSize(T_O_RealTimeFormat))));
            d.Add(0x01);
            var path = new byte[] { 0x20, 0x04, 0x24, 0x01 }.Concat(Segment(0x2C, O_T_InstanceID)).Concat(Segment(0x2C, T_O_InstanceID)).ToArray();
            d.Add((byte)(path.Length / 2));
            d.AddRange(path);
            // Sockaddr info item (0x8001, T->O): deliver to this client's UDP port.
            var sockaddr = new byte[20];
            sockaddr[0] = 0x01; sockaddr[1] = 0x80; sockaddr[2] = 16; sockaddr[5] = 2;
            BinaryPrimitives.WriteUInt16BigEndian(sockaddr.AsSpan(6), (ushort)((IPEndPoint)udp.Client.LocalEndPoint).Port);
            var reply = Request(0x54, new byte[] { 0x20, 0x06, 0x24, 0x01 }, d.ToArray(), sockaddr);
            otConnectionId = BitConverter.ToUInt32(reply, 0);
            T_O_IOData = new byte[T_O_Length];
            if (O_T_IOData.Length != O_T_Length) O_T_IOData = new byte[O_T_Length];
            _ = Task.Run(Receive);
            int port = TargetUdpPort;
            for (int i = 0; i + 4 <= replyItems.Length; i += 4 + BinaryPrimitives.ReadUInt16LittleEndian(replyItems.AsSpan(i + 2)))
                if (BinaryPrimitives.ReadUInt16LittleEndian(replyItems.AsSpan(i)) == 0x8000) port = BinaryPrimitives.ReadUInt16BigEndian(replyItems.AsSpan(i + 6));
            var target = new IPEndPoint(Dns.GetHostAddresses(IPAddress)[0], port);
            sender = new Timer(_ => Send(target), null, 0, Math.Max(1, (int)(RequestedPacketRate_O_T / 1000)));
        }

        // T->O packets: sequenced address item (0x8002) + connected data item (0x00B1: sequence count, [run/idle], data).
        private async Task Receive()
        {
            var u = udp;
            while (u == udp)
            {
                try
                {
                    var p = (await u.ReceiveAsync()).Buffer;
                    if (p.Length < 18 || BitConverter.ToUInt32(p, 6) != toConnectionId) continue;
                    int skip = 18 + HeaderSize(T_O_RealTimeFormat);
                    T_O_IOData = p[skip..Math.Min(p.Length, 18 + BitConverter.ToUInt16(p, 16))];
                }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { }
            }
        }

        private void Send(IPEndPoint target)
        {
            sequence++;
            var data = new List<byte> { 2, 0, 0x02, 0x80, 8, 0 };
            data.AddRange(BitConverter.GetBytes(otConnectionId));
            data.AddRange(BitConverter.GetBytes(sequence));
            var io = BitConverter.GetBytes((ushort)sequence).Concat(O_T_RealTimeFormat == RealTimeFormat.Header32Bit ? new byte[] { 1, 0, 0, 0 } : new byte[0]).Concat(O_T_IOData).ToArray();
            data.AddRange(new byte[] { 0xB1, 0 }.Concat(BitConverter.GetBytes((ushort)io.Length)).Concat(io));
            try { udp?.Send(data.ToArray(), data.Count, target); } catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
        }

        public void ForwardClose()
        {
            sender?.Dispose();
            var u = udp;
            udp = null;
            u?.Dispose();
            if (stream == null) return;
            var d = new List<byte> { 0x0A, 0x0E };
            d.AddRange(BitConverter.GetBytes(connectionSerial));
            d.AddRange(new byte[] { 0x4D, 0, 1, 0, 0, 0 });
            var path = new byte[] { 0x20, 0x04, 0x24, 0x01 }.Concat(Segment(0x2C, O_T_InstanceID)).Concat(Segment(0x2C, T_O_InstanceID)).ToArray();
            d.Add((byte)(path.Length / 2)); d.Add(0);
            d.AddRange(path);
            Request(0x4E, new byte[] { 0x20, 0x06, 0x24, 0x01 }, d.ToArray());
        }
    }

    public class CIPException : Exception
    {
        public CIPException(string message) : base(message) { }
    }
}
