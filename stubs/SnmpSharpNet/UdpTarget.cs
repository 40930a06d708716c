// SnmpSharpNet replacement: UdpTarget, the UDP socket to an SNMP agent; dxsnmp only keeps these in a map and closes them.
using System.Net.Sockets;

namespace SnmpSharpNet
{
    public class UdpTarget : UdpClient
    {
    }
}
