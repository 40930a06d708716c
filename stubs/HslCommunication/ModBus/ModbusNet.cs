// HslCommunication replacement: Modbus clients over the network: TCP (MBAP), UDP (MBAP in datagrams) and RTU frames over TCP.
using System.Buffers.Binary;
using System.Net.Sockets;
using HslCommunication.Core.Net;

namespace HslCommunication.ModBus
{
    public abstract class ModbusNetBase : ModbusClientBase
    {
        private readonly string host;
        private readonly int port;
        private readonly bool udp;
        protected Socket socket;
        protected NetworkStream stream;

        public int ConnectTimeOut { get; set; } = 10000;
        public int ReceiveTimeOut { get; set; } = 5000;
        public CommunicationPipe CommunicationPipe { get; } = new CommunicationPipe();

        protected ModbusNetBase(string host, int port, bool udp)
        {
            this.host = host;
            this.port = port;
            this.udp = udp;
        }

        public OperateResult ConnectServer()
        {
            ConnectClose();
            try { Open(); return OperateResult.Ok(); }
            catch (Exception ex) { return new OperateResult(ex.Message); }
        }

        public OperateResult ConnectClose()
        {
            stream?.Dispose();
            socket?.Dispose();
            (stream, socket) = (null, null);
            return OperateResult.Ok();
        }

        protected override void Reset() => ConnectClose();

        private void Open()
        {
            var s = udp ? new Socket(SocketType.Dgram, ProtocolType.Udp) : new Socket(SocketType.Stream, ProtocolType.Tcp);
            try { s.ConnectAsync(host, port).WaitAsync(TimeSpan.FromMilliseconds(ConnectTimeOut)).GetAwaiter().GetResult(); }
            catch { s.Dispose(); throw; }
            s.ReceiveTimeout = ReceiveTimeOut;
            socket = s;
            if (!udp) stream = new NetworkStream(s) { ReadTimeout = ReceiveTimeOut };
        }

        protected override byte[] Exchange(byte station, byte[] pdu)
        {
            if (socket == null) Open();
            try
            {
                var frame = Pack(station, pdu);
                Log("Send", frame);
                socket.Send(frame);
                return Unpack(frame);
            }
            finally
            {
                if (!CommunicationPipe.IsPersistentConnection) ConnectClose();
            }
        }

        protected abstract byte[] Pack(byte station, byte[] pdu);
        // Receives the answer to `request`, returns its PDU.
        protected abstract byte[] Unpack(byte[] request);
    }

    public class ModbusTcpNet : ModbusNetBase
    {
        private ushort transaction;

        public ModbusTcpNet(string ipAddress, int port) : base(ipAddress, port, false) { }

        protected override byte[] Pack(byte station, byte[] pdu) => ModbusFrame.Tcp(++transaction, station, pdu);

        protected override byte[] Unpack(byte[] request)
        {
            var head = ModbusFrame.ReadExact(stream, 6);
            var frame = head.Concat(ModbusFrame.ReadExact(stream, BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(4)))).ToArray();
            Log("Recv", frame);
            if (frame[0] != request[0] || frame[1] != request[1]) throw new InvalidDataException("Response transaction id does not match the request.");
            return frame[7..];
        }
    }

    public class ModbusUdpNet : ModbusNetBase
    {
        private ushort transaction;

        public ModbusUdpNet(string ipAddress, int port) : base(ipAddress, port, true) { }

        protected override byte[] Pack(byte station, byte[] pdu) => ModbusFrame.Tcp(++transaction, station, pdu);

        protected override byte[] Unpack(byte[] request)
        {
            var buffer = new byte[512];
            while (true)
            {
                var frame = buffer[..socket.Receive(buffer)];
                Log("Recv", frame);
                // a late answer to an earlier, timed-out request is skipped
                if (frame.Length > 8 && frame[0] == request[0] && frame[1] == request[1]) return frame[7..];
            }
        }
    }

    public class ModbusRtuOverTcp : ModbusNetBase
    {
        public ModbusRtuOverTcp(string ipAddress, int port) : base(ipAddress, port, false) { }

        protected override byte[] Pack(byte station, byte[] pdu) => ModbusFrame.Rtu(station, pdu);

        protected override byte[] Unpack(byte[] request)
        {
            var frame = ModbusFrame.ReadRtu(n => ModbusFrame.ReadExact(stream, n), false);
            Log("Recv", frame);
            return frame[1..^2];
        }
    }
}
