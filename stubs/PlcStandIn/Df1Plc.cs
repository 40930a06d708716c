// PLC stand-in, Allen-Bradley DF1 full duplex on a serial line (one end of a socat pty pair): each frame (DLE STX, DST SRC
// + PCCC command with DLE doubled, DLE ETX, BCC) is acknowledged with DLE ACK (DLE NAK on a bad BCC) and answered by the
// same PCCC data-table reads and writes as the EtherNet/IP side (CipPlc), in a frame from the station back to the sender.
public static class Df1Plc
{
    private const byte DLE = 0x10, STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15;

    public static void Serve(string device, PlcMemory memory)
    {
        using var port = new FileStream(device, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
        Console.WriteLine($"LISTENING df1 {device}");
        int Next() { int b = port.ReadByte(); return b >= 0 ? b : throw new EndOfStreamException(); }
        while (true)
        {
            // frame start; the sender's DLE ACK of our last reply and any other byte are skipped
            while (!(Next() == DLE && Next() == STX)) { }
            var body = new List<byte>();
            for (int b; (b = Next()) != DLE || (b = Next()) != ETX;) body.Add((byte)b);
            if ((byte)(body.Sum(x => x) + Next()) != 0 || body.Count < 7) { port.Write(new[] { DLE, NAK }); continue; }
            port.Write(new[] { DLE, ACK });
            // PCCC after a one-byte requestor ID, as CipPlc.Pccc takes it; the reply goes from DST back to SRC
            var reply = CipPlc.Pccc(new byte[] { 1 }.Concat(body.Skip(2)).ToArray(), memory)[1..];
            var frame = new List<byte> { DLE, STX };
            foreach (var b in new[] { body[1], body[0] }.Concat(reply)) { frame.Add(b); if (b == DLE) frame.Add(DLE); }
            frame.Add(DLE); frame.Add(ETX); frame.Add((byte)-(body[1] + body[0] + reply.Sum(x => x)));
            port.Write(frame.ToArray());
        }
    }
}
