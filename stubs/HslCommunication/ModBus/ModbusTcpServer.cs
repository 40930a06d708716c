// HslCommunication replacement: Modbus slave holding coils, discrete inputs, input and holding registers (65536 each,
// per station when StationDataIsolation), serving Modbus TCP on a port or Modbus RTU on a serial port. Functions
// 1-6, 15, 16; OnDataReceived gets each request as a Modbus TCP frame once it has been applied, before the answer goes out.
using System.Buffers.Binary;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using HslCommunication.Core;
using HslCommunication.Core.Net;

namespace HslCommunication.ModBus
{
    public class ModbusTcpServer
    {
        private class Area
        {
            public readonly bool[] coils = new bool[65536], discretes = new bool[65536];
            public readonly ushort[] inputs = new ushort[65536], holdings = new ushort[65536];
        }

        private readonly object sync = new object();
        private readonly Dictionary<byte, Area> areas = new Dictionary<byte, Area>();
        private TcpListener listener;
        private SerialPort serial;

        public bool StationDataIsolation { get; set; }
        public DataFormat DataFormat { get; set; } = DataFormat.ABCD;
        public bool IsStarted { get; private set; }
        public event DataReceivedDelegate OnDataReceived;

        private Area For(byte station)
        {
            if (!StationDataIsolation) station = 1;
            lock (sync) return areas.TryGetValue(station, out var a) ? a : areas[station] = new Area();
        }

        // "s=2;x=4;100": station (default 1), x=4 for input registers (else holding registers), 0-based address
        private (Area area, bool input, ushort address) Parse(string address)
        {
            byte station = 1;
            bool input = false;
            ushort addr = 0;
            foreach (var part in address.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (part.StartsWith("s=")) station = byte.Parse(part[2..]);
                else if (part.StartsWith("x=")) input = part == "x=4";
                else addr = ushort.Parse(part);
            }
            return (For(station), input, addr);
        }

        public bool ReadCoil(string address) { var a = Parse(address); lock (sync) return a.area.coils[a.address]; }
        public void WriteCoil(string address, bool value) { var a = Parse(address); lock (sync) a.area.coils[a.address] = value; }
        public bool ReadDiscrete(string address) { var a = Parse(address); lock (sync) return a.area.discretes[a.address]; }
        public void WriteDiscrete(string address, bool value) { var a = Parse(address); lock (sync) a.area.discretes[a.address] = value; }

        private byte[] ReadBytes(string address, int size)
        {
            var a = Parse(address);
            var regs = a.input ? a.area.inputs : a.area.holdings;
            var b = new byte[size];
            lock (sync) for (int i = 0; i < size / 2; i++) BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(i * 2), regs[(ushort)(a.address + i)]);
            return RegisterOrder.Apply(b, DataFormat);
        }

        private OperateResult WriteBytes(string address, byte[] value)
        {
            var a = Parse(address);
            var regs = a.input ? a.area.inputs : a.area.holdings;
            var b = RegisterOrder.Apply(value, DataFormat);
            lock (sync) for (int i = 0; i < b.Length / 2; i++) regs[(ushort)(a.address + i)] = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i * 2));
            return OperateResult.Ok();
        }

        public OperateResult<short> ReadInt16(string address) => OperateResult<short>.Ok(BinaryPrimitives.ReadInt16BigEndian(ReadBytes(address, 2)));
        public OperateResult<ushort> ReadUInt16(string address) => OperateResult<ushort>.Ok(BinaryPrimitives.ReadUInt16BigEndian(ReadBytes(address, 2)));
        public OperateResult<int> ReadInt32(string address) => OperateResult<int>.Ok(BinaryPrimitives.ReadInt32BigEndian(ReadBytes(address, 4)));
        public OperateResult<float> ReadFloat(string address) => OperateResult<float>.Ok(BinaryPrimitives.ReadSingleBigEndian(ReadBytes(address, 4)));
        public OperateResult<double> ReadDouble(string address) => OperateResult<double>.Ok(BinaryPrimitives.ReadDoubleBigEndian(ReadBytes(address, 8)));

        public OperateResult Write(string address, ushort value) { var b = new byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, value); return WriteBytes(address, b); }
        public OperateResult Write(string address, uint value) { var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, value); return WriteBytes(address, b); }
        public OperateResult Write(string address, float value) { var b = new byte[4]; BinaryPrimitives.WriteSingleBigEndian(b, value); return WriteBytes(address, b); }
        public OperateResult Write(string address, double value) { var b = new byte[8]; BinaryPrimitives.WriteDoubleBigEndian(b, value); return WriteBytes(address, b); }

        // Applies one request PDU to the station's data, returns the response PDU.
        private byte[] Handle(byte station, byte[] pdu)
        {
            byte fc = pdu[0];
            if (Authorization.Expired) return new byte[] { (byte)(fc | 0x80), 4 };
            if (pdu.Length < 5) return new byte[] { (byte)(fc | 0x80), 3 };
            ushort addr = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(1)), qty = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(3));
            int count = fc == 5 || fc == 6 ? 1 : qty;
            if (fc is < 1 or > 6 and not 15 and not 16) return new byte[] { (byte)(fc | 0x80), 1 };
            if (count < 1 || addr + count > 65536) return new byte[] { (byte)(fc | 0x80), 2 };
            var area = For(station);
            lock (sync)
            {
                switch (fc)
                {
                    case 1:
                    case 2:
                        var bits = fc == 1 ? area.coils : area.discretes;
                        var data = new byte[(qty + 7) / 8];
                        for (int i = 0; i < qty; i++) if (bits[addr + i]) data[i / 8] |= (byte)(1 << (i % 8));
                        return new[] { fc, (byte)data.Length }.Concat(data).ToArray();
                    case 3:
                    case 4:
                        var regs = fc == 4 ? area.inputs : area.holdings;
                        var words = new byte[qty * 2];
                        for (int i = 0; i < qty; i++) BinaryPrimitives.WriteUInt16BigEndian(words.AsSpan(i * 2), regs[addr + i]);
                        return new[] { fc, (byte)words.Length }.Concat(words).ToArray();
                    case 5:
                        area.coils[addr] = qty == 0xFF00;
                        break;
                    case 6:
                        area.holdings[addr] = qty;
                        break;
                    case 15:
                        for (int i = 0; i < qty; i++) area.coils[addr + i] = (pdu[6 + i / 8] >> (i % 8) & 1) == 1;
                        break;
                    case 16:
                        for (int i = 0; i < qty; i++) area.holdings[addr + i] = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(6 + i * 2));
                        break;
                }
            }
            return pdu[..5];
        }

        public void ServerStart(int port)
        {
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            IsStarted = true;
            _ = Task.Run(async () =>
            {
                while (IsStarted)
                {
                    try { var client = await listener.AcceptTcpClientAsync(); _ = Task.Run(() => Serve(client)); }
                    catch (Exception) { }
                }
            });
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var s = client.GetStream();
                try
                {
                    while (IsStarted)
                    {
                        var head = ModbusFrame.ReadExact(s, 6);
                        var frame = head.Concat(ModbusFrame.ReadExact(s, BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(4)))).ToArray();
                        var resp = Handle(frame[6], frame[7..]);
                        OnDataReceived?.Invoke(this, new PipeSession(), frame);
                        var answer = ModbusFrame.Tcp(BinaryPrimitives.ReadUInt16BigEndian(frame), frame[6], resp);
                        s.Write(answer);
                    }
                }
                catch (Exception) { }
            }
        }

        public void ServerClose()
        {
            IsStarted = false;
            listener?.Stop();
        }

        // Serves Modbus RTU on the serial port (9600 baud, 8 data bits, no parity, 1 stop bit).
        public OperateResult StartSerialSlave(string com)
        {
            try
            {
                serial = new SerialPort(com, 9600, Parity.None, 8, StopBits.One);
                serial.Open();
            }
            catch (Exception ex) { return new OperateResult(ex.Message); }
            var port = serial;
            _ = Task.Run(() =>
            {
                while (port.IsOpen)
                {
                    try
                    {
                        var frame = ModbusFrame.ReadRtu(n => ModbusFrame.ReadExact(port.BaseStream, n), true);
                        var resp = Handle(frame[0], frame[1..^2]);
                        OnDataReceived?.Invoke(this, new PipeSession(), ModbusFrame.Tcp(0, frame[0], frame[1..^2]));
                        var answer = ModbusFrame.Rtu(frame[0], resp);
                        port.Write(answer, 0, answer.Length);
                    }
                    catch (Exception) { if (port.IsOpen) port.DiscardInBuffer(); }
                }
            });
            return OperateResult.Ok();
        }

        public void CloseSerialSlave() => serial?.Close();
    }
}
