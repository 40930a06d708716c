// PLC stand-in, Beckhoff ADS over AMS/TCP: answers ADS Read (2) and Write (3) on the index groups 0x4020 (area "M"),
// 0xF020 ("I") and 0xF030 ("Q"), byte offsets (table keys "M.0").
using System.Buffers.Binary;
using System.Net.Sockets;

public static class AdsPlc
{
    public static void Serve(NetworkStream s, PlcMemory memory)
    {
        while (true)
        {
            var head = new byte[6];
            s.ReadExactly(head);
            var ams = new byte[BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(2))];
            s.ReadExactly(ams);
            ushort command = BinaryPrimitives.ReadUInt16LittleEndian(ams.AsSpan(16));
            uint group = BinaryPrimitives.ReadUInt32LittleEndian(ams.AsSpan(32)), offset = BinaryPrimitives.ReadUInt32LittleEndian(ams.AsSpan(36));
            int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(ams.AsSpan(40));
            string area = group switch { 0x4020 => "M", 0xF020 => "I", 0xF030 => "Q", _ => null };
            var data = new List<byte>();
            uint result = area == null ? 0x702u : 0u; // 0x702: invalid index group
            if (area != null && command == 2) data.AddRange(memory.Read(area, (int)offset, length));
            else if (area != null && command == 3) memory.Write(area, (int)offset, ams[44..(44 + length)]);
            else if (area != null) result = 0x701; // 0x701: service not supported
            var body = BitConverter.GetBytes(result).Concat(command == 2 ? BitConverter.GetBytes(data.Count).Concat(data) : Array.Empty<byte>()).ToArray();
            var r = new byte[38 + body.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(2), (uint)(32 + body.Length));
            ams.AsSpan(8, 8).CopyTo(r.AsSpan(6));   // target = the request's source
            ams.AsSpan(0, 8).CopyTo(r.AsSpan(14));  // source = the request's target
            BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(22), command);
            BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(24), 5);
            BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(26), (uint)body.Length);
            ams.AsSpan(28, 4).CopyTo(r.AsSpan(34));  // invoke id
            body.CopyTo(r, 38);
            s.Write(r);
        }
    }
}
