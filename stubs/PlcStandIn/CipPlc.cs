// PLC stand-in, Allen-Bradley over EtherNet/IP: a registered session and unconnected SendRRData requests (directly or in an
// Unconnected Send): Read Tag / Write Tag on symbolic tags, Get_Attribute_Single, and Execute PCCC typed read/write on data
// files. Table: a tag or attribute ("@class.instance.attribute") holds its CIP typed image at offset 0 (type code, 2 bytes
// little-endian, then the data: "MyDint.0": "C400D2040000"); a PCCC file ("N7", "F8", "B3") holds its bytes ("N7.2" = N7:1).
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

public static class CipPlc
{
    private static int Size(int type) => type switch { 0xC3 or 0xC7 => 2, 0xC4 or 0xC8 or 0xCA or 0xD3 => 4, 0xC5 or 0xC9 or 0xCB => 8, 0xDA => 83, _ => 1 };
    private static int FileElement(byte type) => type switch { 0x8A or 0x91 => 4, 0x8D => 84, 0x86 or 0x87 or 0x88 => 6, _ => 2 };

    public static void Serve(NetworkStream s, PlcMemory memory)
    {
        uint session = 0;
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
                var cip = Handle(data[16..(16 + BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(14)))], memory);
                data = data[..16];
                data[6] = 2;
                BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(14), (ushort)cip.Length);
                data = data.Concat(cip).ToArray();
            }
            else BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(8), 1);
            BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(2), (ushort)data.Length);
            s.Write(head.Concat(data).ToArray());
        }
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
                return Reply(service, 0, memory.Read(area, 2, size));
            case 0x4D:
                if (index == 0) memory.Write(area, 0, data[..2].Concat(data[4..]).ToArray());
                else memory.Write(area, 2 + index * size, data[4..]);
                return Reply(service, 0, Array.Empty<byte>());
        }
        return Reply(service, 0x08, Array.Empty<byte>());
    }

    // PCCC after the requestor ID: CMD STS TNS FNC, then size, file, type, element, sub-element (+ data / mask and value).
    private static byte[] Pccc(byte[] data, PlcMemory memory)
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
