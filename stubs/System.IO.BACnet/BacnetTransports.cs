// Replacement for System.IO.BACnet (not served by NuGet): the data links quaneno (004) creates. BACnet/IP (Annex J, BVLL over
// UDP) does the real work; MS/TP (RS-485 token passing) is a plain stand-in that refuses to start.
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace System.IO.BACnet
{
    public abstract class BacnetTransport : IDisposable
    {
        // Hands each received NPDU (network layer header on) to `received` with the sender's address.
        internal abstract void Start(Action<byte[], BacnetAddress> received);
        // Sends an NPDU to `destination`, or as a local broadcast when it is null.
        internal abstract void Send(List<byte> npdu, BacnetAddress destination);
        public abstract void Dispose();
    }

    public class BacnetIpUdpProtocolTransport : BacnetTransport
    {
        private readonly int port;
        private readonly bool exclusivePort, dontFragment;
        private readonly string localEndpointIp;
        private Socket socket;

        public BacnetIpUdpProtocolTransport(int port, bool useExclusivePort = false, bool dontFragment = false, int maxPayload = 1472, string localEndpointIp = "")
        {
            this.port = port;
            exclusivePort = useExclusivePort;
            this.dontFragment = dontFragment;
            this.localEndpointIp = localEndpointIp;
        }

        internal int Port => ((IPEndPoint)socket.LocalEndPoint).Port;

        internal override void Start(Action<byte[], BacnetAddress> received)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { EnableBroadcast = true, DontFragment = dontFragment };
            if (!exclusivePort) socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(string.IsNullOrEmpty(localEndpointIp) ? IPAddress.Any : IPAddress.Parse(localEndpointIp), port));
            new Thread(() =>
            {
                var buffer = new byte[1500];
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                while (true)
                {
                    int n;
                    try { n = socket.ReceiveFrom(buffer, ref from); }
                    catch { return; } // closed
                    // BVLL: 0x81, function, length; Original-Unicast/-Broadcast-NPDU (0x0A/0x0B) carry the NPDU after 4 octets,
                    // Forwarded-NPDU (0x04) after the original source's address and port.
                    if (n < 6 || buffer[0] != 0x81) continue;
                    int at = buffer[1] is 0x0A or 0x0B ? 4 : buffer[1] == 0x04 ? 10 : 0;
                    if (at == 0 || n <= at) continue;
                    var source = at == 10 ? new IPEndPoint(new IPAddress(buffer[4..8]), buffer[8] << 8 | buffer[9]) : (IPEndPoint)from;
                    try { received(buffer[at..n], new BacnetAddress(source)); }
                    catch { } // a malformed message is dropped
                }
            }) { IsBackground = true, Name = "BACnet/IP receive" }.Start();
        }

        internal override void Send(List<byte> npdu, BacnetAddress destination)
        {
            int length = npdu.Count + 4;
            byte[] frame = [0x81, (byte)(destination == null ? 0x0B : 0x0A), (byte)(length >> 8), (byte)length, .. npdu];
            socket.SendTo(frame, destination?.EndPoint ?? Broadcast());
        }

        // The local broadcast: the bound interface's subnet, else 255.255.255.255, on this transport's port.
        // BACNET_IP_BROADCAST (host:port) sends it to another address instead, e.g. a device on this machine.
        private IPEndPoint Broadcast()
        {
            var setting = Environment.GetEnvironmentVariable("BACNET_IP_BROADCAST");
            if (!string.IsNullOrWhiteSpace(setting)) return IPEndPoint.Parse(setting);
            var ip = string.IsNullOrEmpty(localEndpointIp) ? IPAddress.Any : IPAddress.Parse(localEndpointIp);
            var mask = NetworkInterface.GetAllNetworkInterfaces().SelectMany(i => i.GetIPProperties().UnicastAddresses)
                .FirstOrDefault(u => u.Address.Equals(ip))?.IPv4Mask;
            if (mask == null) return new IPEndPoint(IPAddress.Broadcast, port);
            uint address = BitConverter.ToUInt32(ip.GetAddressBytes()) | ~BitConverter.ToUInt32(mask.GetAddressBytes());
            return new IPEndPoint(new IPAddress(BitConverter.GetBytes(address)), port);
        }

        public override void Dispose() => socket?.Dispose();
    }

    // Plain stand-in: BACnet MS/TP over a serial port is not part of this replacement.
    public class BacnetMstpProtocolTransport : BacnetTransport
    {
        public BacnetMstpProtocolTransport(string port, int baudRate, short sourceAddress = -1, byte maxMaster = 127, byte maxInfoFrames = 1)
        {
        }

        internal override void Start(Action<byte[], BacnetAddress> received) =>
            throw new NotSupportedException("BACnet MS/TP is not available in this System.IO.BACnet replacement; use BACnet/IP.");

        internal override void Send(List<byte> npdu, BacnetAddress destination) { }
        public override void Dispose() { }
    }
}
