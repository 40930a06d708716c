// PLC stand-in, Allen-Bradley over EtherNet/IP: a registered session and unconnected SendRRData requests (directly or in an
// Unconnected Send): Read Tag / Write Tag on symbolic tags, Get_Attribute_Single, and Execute PCCC typed read/write on data
// files. Table: a tag or attribute ("@class.instance.attribute") holds its CIP typed image at offset 0 (type code, 2 bytes
// little-endian, then the data: "MyDint.0": "C400D2040000"); a PCCC file ("N7", "F8", "B3") holds its bytes ("N7.2" = N7:1).
// Implicit I/O: Forward_Open / Forward_Close of class-1 connections to assembly instances ("@4.<instance>.3", its image
// after the type code): the T->O assembly is sent every T->O RPI over UDP to the port of the request's sockaddr item, the
// O->T packets are taken on the UDP port of the same number as the TCP port (named in the reply's sockaddr item) and
// written into the O->T assembly when they change it.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

public static class CipPlc
{
    private static int Size(int type) => type switch { 0xC3 or 0xC7 => 2, 0xC4 or 0xC8 or 0xCA or 0xD3 => 4, 0xC5 or 0xC9 or 0xCB => 8, 0xDA => 83, _ => 1 };
    private static int FileElement(byte type) => type switch { 0x8A or 0x91 => 4, 0x8D => 84, 0x86 or 0x87 or 0x88 => 6, _ => 2 };

    public static void Serve(NetworkStream s, PlcMemory memory)
    {
        uint session = 0;
        var opened = new List<uint>();
        try
        {
            while (true)
            {
                var head = new byte[24];
                s.ReadExactly(head);
                var data = new byte[BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(2))];
                s.ReadExactly(data);
                ushort command = BinaryPrimitives.ReadUInt16LittleEndian(head);
                if (command == 0x66) return;
                if (command == 0x65) BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(4), session = (uint)Random.Shared.Next(1, int.MaxValue));
                else if (command == 0x6F)
                {
                    int length = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(14));
                    var request = data[16..(16 + length)];
                    var items = Array.Empty<byte>();
                    var cip = request[0] == 0x54 ? ForwardOpen(request, data[(16 + length)..], s, memory, opened, out items)
                        : request[0] == 0x4E ? ForwardClose(request, opened) : Handle(request, memory);
                    data = data[..16];
                    data[6] = (byte)(items.Length == 0 ? 2 : 3);
                    BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(14), (ushort)cip.Length);
                    data = data.Concat(cip).Concat(items).ToArray();
                }
                else BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(8), 1);
                BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(2), (ushort)data.Length);
                s.Write(head.Concat(data).ToArray());
            }
        }
        finally
        {
            // the session's connections end with it
            foreach (var id in opened) if (connections.TryRemove(id, out var c)) c.producer.Dispose();
        }
    }

    // Open class-1 connections by O->T connection id: T->O producer, O->T assembly, connection serial number.
    private static readonly ConcurrentDictionary<uint, (Timer producer, string consumed, ushort serial)> connections = new();
    private static UdpClient udp;

    // O->T packets: sequenced address item (0x8002: connection id, sequence), connected data item (0x00B1: sequence count,
    // 32-bit run/idle header, data).
    public static void ServeUdp(int port, PlcMemory memory)
    {
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                byte[] p;
                try { p = (await udp.ReceiveAsync()).Buffer; }
                catch (SocketException) { continue; }
                if (p.Length < 24 || !connections.TryGetValue(BitConverter.ToUInt32(p, 6), out var c)) continue;
                var data = p[24..Math.Min(p.Length, 18 + BitConverter.ToUInt16(p, 16))];
                if (!memory.Read(c.consumed, 2, data.Length).SequenceEqual(data)) memory.Write(c.consumed, 2, data);
            }
        });
    }

    // Forward_Open: priority/tick, timeout, O->T id, T->O id, serial, vendor, originator serial, multiplier, 3 reserved,
    // O->T RPI + parameters, T->O RPI + parameters, trigger, path (Message Router class 4 instance n, then the connection
    // points: first consumed O->T, then produced T->O).
    private static byte[] ForwardOpen(byte[] request, byte[] items, NetworkStream s, PlcMemory memory, List<uint> opened, out byte[] replyItems)
    {
        var d = request[(2 + request[1] * 2)..];
        var path = d[36..(36 + d[35] * 2)];
        var points = new List<int>();
        for (int i = 0; i < path.Length; i += (path[i] & 1) == 1 ? 4 : 2)
            if ((path[i] & 0xFE) == 0x2C) points.Add((path[i] & 1) == 1 ? BinaryPrimitives.ReadUInt16LittleEndian(path.AsSpan(i + 2)) : path[i + 1]);
        replyItems = Array.Empty<byte>();
        if (points.Count != 2 || BinaryPrimitives.ReadUInt16LittleEndian(memory.Read($"@4.{points[1]}.3", 0, 2)) == 0)
            return Reply(0x54, 0x01, Array.Empty<byte>());   // connection failure: no such assembly
        // T->O goes to the port of the request's sockaddr item (0x8001) at the client's address
        int port = 2222;
        for (int i = 0; i + 4 <= items.Length; i += 4 + BinaryPrimitives.ReadUInt16LittleEndian(items.AsSpan(i + 2)))
            if (BinaryPrimitives.ReadUInt16LittleEndian(items.AsSpan(i)) == 0x8001) port = BinaryPrimitives.ReadUInt16BigEndian(items.AsSpan(i + 6));
        var target = new IPEndPoint(((IPEndPoint)s.Socket.RemoteEndPoint).Address, port);
        uint otId = (uint)Random.Shared.Next(), toId = BitConverter.ToUInt32(d, 6), rpi = BitConverter.ToUInt32(d, 28);
        int size = (BitConverter.ToUInt16(d, 32) & 0x1FF) - 2;
        string produced = $"@4.{points[1]}.3";
        uint sequence = 0;
        var producer = new Timer(_ =>
        {
            sequence++;
            var io = BitConverter.GetBytes((ushort)sequence).Concat(memory.Read(produced, 2, size)).ToArray();
            var p = new byte[] { 2, 0, 0x02, 0x80, 8, 0 }.Concat(BitConverter.GetBytes(toId)).Concat(BitConverter.GetBytes(sequence))
                .Concat(new byte[] { 0xB1, 0 }).Concat(BitConverter.GetBytes((ushort)io.Length)).Concat(io).ToArray();
            try { udp.Send(p, p.Length, target); } catch (SocketException) { }
        }, null, 0, Math.Max(1, (int)(rpi / 1000)));
        connections[otId] = (producer, $"@4.{points[0]}.3", BitConverter.ToUInt16(d, 10));
        opened.Add(otId);
        Console.WriteLine($"FORWARD_OPEN O->T @4.{points[0]}.3 T->O {produced} to {target}");
        // the reply's sockaddr item (0x8000, O->T): where the O->T packets go
        var sockaddr = new byte[20];
        sockaddr[2] = 16; sockaddr[5] = 2;
        BinaryPrimitives.WriteUInt16LittleEndian(sockaddr, 0x8000);
        BinaryPrimitives.WriteUInt16BigEndian(sockaddr.AsSpan(6), (ushort)((IPEndPoint)udp.Client.LocalEndPoint).Port);
        new byte[] { 127, 0, 0, 1 }.CopyTo(sockaddr, 8);
        replyItems = sockaddr;
        return Reply(0x54, 0, BitConverter.GetBytes(otId).Concat(BitConverter.GetBytes(toId)).Concat(d[10..18])
            .Concat(d[22..26]).Concat(d[28..32]).Concat(new byte[] { 0, 0 }).ToArray());
    }

    // Forward_Close: priority/tick, timeout, serial, vendor, originator serial, path; ends the connection of that serial.
    private static byte[] ForwardClose(byte[] request, List<uint> opened)
    {
        var d = request[(2 + request[1] * 2)..];
        ushort serial = BitConverter.ToUInt16(d, 2);
        foreach (var id in opened.Where(id => connections.TryGetValue(id, out var c) && c.serial == serial).ToList())
        {
            connections.TryRemove(id, out var c);
            c.producer.Dispose();
            opened.Remove(id);
            Console.WriteLine($"FORWARD_CLOSE {c.consumed}");
        }
        return Reply(0x4E, 0, d[2..10].Concat(new byte[] { 0, 0 }).ToArray());
    }

    private static byte[] Reply(byte service, byte status, byte[] data) => new byte[] { (byte)(service | 0x80), 0, status, 0 }.Concat(data).ToArray();

    private static byte[] Handle(byte[] request, PlcMemory memory)
    {
        byte service = request[0];
        var path = request[2..(2 + request[1] * 2)];
        var data = request[(2 + request[1] * 2)..];
        if (service == 0x52) return Handle(data[4..(4 + BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2)))], memory);
        if (service == 0x4B) return Reply(service, 0, Pccc(data, memory));
        // Symbolic segments joined by '.', an element segment as an index; or class/instance/attribute as "@c.i.a".
        var name = new List<string>();
        int index = 0;
        for (int i = 0; i < path.Length;)
        {
            if (path[i] == 0x91) { name.Add(Encoding.ASCII.GetString(path, i + 2, path[i + 1])); i += 2 + (path[i + 1] + 1) / 2 * 2; }
            else if (path[i] == 0x28) { index = path[i + 1]; i += 2; }
            else if (path[i] == 0x29) { index = BinaryPrimitives.ReadUInt16LittleEndian(path.AsSpan(i + 2)); i += 4; }
            else { name.Add((name.Count == 0 ? "@" : "") + path[i + 1]); i += 2; }
        }
        var area = string.Join(".", name);
        int type = BinaryPrimitives.ReadUInt16LittleEndian(memory.Read(area, 0, 2));
        if (type == 0) return Reply(service, 0x05, Array.Empty<byte>());
        int size = Size(type);
        switch (service)
        {
            case 0x4C:
                return Reply(service, 0, memory.Read(area, 0, 2).Concat(memory.Read(area, 2 + index * size, BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan()) * size)).ToArray());
            case 0x0E:
                return Reply(service, 0, memory.Read(area, 2, Math.Max(size, memory.Size(area) - 2)));
            case 0x4D:
                if (index == 0) memory.Write(area, 0, data[..2].Concat(data[4..]).ToArray());
                else memory.Write(area, 2 + index * size, data[4..]);
                return Reply(service, 0, Array.Empty<byte>());
        }
        return Reply(service, 0x08, Array.Empty<byte>());
    }

    // PCCC after the requestor ID: CMD STS TNS FNC, then size, file, type, element, sub-element (+ data / mask and value).
    internal static byte[] Pccc(byte[] data, PlcMemory memory)
    {
        var id = data[..data[0]];
        var p = data[data[0]..];
        int at = 6;
        int Number() => p[at] == 0xFF ? BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan((at += 3) - 2)) : p[at++];
        byte fnc = p[4], size = p[5];
        int file = Number();
        byte type = p[at++];
        int offset = Number() * FileElement(type);
        at++;
        var area = (type switch { 0x82 => "O", 0x83 => "I", 0x84 => "S", 0x85 => "B", 0x86 => "T", 0x87 => "C", 0x88 => "R", 0x89 => "N", 0x8A => "F", 0x8D => "ST", 0x8E => "A", _ => "L" }) + file;
        byte[] reply = Array.Empty<byte>();
        if (fnc == 0xA2) reply = memory.Read(area, offset, size);
        else if (fnc == 0xAA) memory.Write(area, offset, p[at..(at + size)]);
        else if (fnc == 0xAB)
        {
            ushort mask = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at)), value = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at + 2));
            ushort word = (ushort)(BinaryPrimitives.ReadUInt16LittleEndian(memory.Read(area, offset, 2)) & ~mask | value & mask);
            memory.Write(area, offset, BitConverter.GetBytes(word));
        }
        return id.Concat(new byte[] { (byte)(p[0] | 0x40), 0, p[2], p[3] }).Concat(reply).ToArray();
    }
}
