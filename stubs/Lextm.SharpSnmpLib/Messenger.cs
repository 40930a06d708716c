// Lextm.SharpSnmpLib replacement: Messenger, SNMP v1/v2c get, set and walk (get-next) requests to an agent over UDP.
using System.Net;
using System.Net.Sockets;

namespace Lextm.SharpSnmpLib.Messaging
{
    public enum WalkMode { WithinSubtree }

    public static class Messenger
    {
        const int NoSuchName = 2;
        static int requestId = Environment.ProcessId & 0xffff;

        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
            => Checked(Request(0xA0, version, endpoint, community, variables, timeout));

        public static IList<Variable> Set(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
            => Checked(Request(0xA3, version, endpoint, community, variables, timeout));

        // Get-next from the table's root until the agent leaves its subtree or has no more; results go into list.
        public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode)
        {
            var start = list.Count;
            var id = table;
            while (true) {
                var reply = Request(0xA1, version, endpoint, community, [new Variable(id)], timeout);
                if (reply.status == NoSuchName)
                    break;
                var next = Checked(reply)[0];
                if (next.Data is EndOfMibView || !next.Id.IsWithin(table))
                    break;
                list.Add(next);
                id = next.Id;
            }
            return list.Count - start;
        }

        static List<Variable> Checked((int status, int index, List<Variable> vars) reply)
            => reply.status == 0 ? reply.vars : throw new InvalidOperationException($"SNMP error status {reply.status} at variable {reply.index}");

        static (int status, int index, List<Variable> vars) Request(byte pdu, VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
        {
            var id = Interlocked.Increment(ref requestId);
            var bindings = variables.Select(v => Ber.Tlv(0x30, v.Id.Encode(), v.Data.Encode())).ToArray();
            var message = Ber.Tlv(0x30, new Integer32((int)version).Encode(), community.Encode(),
                Ber.Tlv(pdu, new Integer32(id).Encode(), new Integer32(0).Encode(), new Integer32(0).Encode(), Ber.Tlv(0x30, bindings)));

            using var udp = new UdpClient(endpoint.AddressFamily);
            udp.Client.ReceiveTimeout = timeout;
            udp.Connect(endpoint);
            udp.Send(message);
            while (true) {
                IPEndPoint from = null;
                byte[] datagram;
                try {
                    datagram = udp.Receive(ref from);
                } catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut) {
                    throw new TimeoutException($"No SNMP reply from {endpoint} within {timeout} ms");
                }
                int pos = 0;
                var body = Ber.Read(datagram, ref pos).content;
                pos = 0;
                Ber.Read(body, ref pos);                     // version
                Ber.Read(body, ref pos);                     // community
                var response = Ber.Read(body, ref pos).content;
                pos = 0;
                var fields = new List<byte[]>();
                for (var i = 0; i < 4; i++) fields.Add(Ber.Read(response, ref pos).content);
                if ((int)Ber.Number(fields[0]) != id)
                    continue;
                var vars = new List<Variable>();
                for (pos = 0; pos < fields[3].Length;) {
                    var binding = Ber.Read(fields[3], ref pos).content;
                    int p = 0;
                    var oid = Ber.Read(binding, ref p);
                    var value = Ber.Read(binding, ref p);
                    vars.Add(new Variable((ObjectIdentifier)SnmpData.Decode(oid.tag, oid.content), SnmpData.Decode(value.tag, value.content)));
                }
                return ((int)Ber.Number(fields[1]), (int)Ber.Number(fields[2]), vars);
            }
        }
    }
}
