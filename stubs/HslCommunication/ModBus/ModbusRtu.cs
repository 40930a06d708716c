// HslCommunication replacement: Modbus RTU client on a serial port (System.IO.Ports).
using System.IO.Ports;

namespace HslCommunication.ModBus
{
    public class ModbusRtu : ModbusClientBase
    {
        private readonly SerialPort port = new SerialPort { ReadTimeout = 5000 };

        public ModbusRtu(byte station) { Station = station; }

        public void SerialPortInni(string portName, int baudRate, int dataBits, StopBits stopBits, Parity parity)
        {
            (port.PortName, port.BaudRate, port.DataBits, port.StopBits, port.Parity) = (portName, baudRate, dataBits, stopBits, parity);
        }

        public OperateResult Open()
        {
            try { if (!port.IsOpen) port.Open(); return OperateResult.Ok(); }
            catch (Exception ex) { return new OperateResult(ex.Message); }
        }

        public bool IsOpen() => port.IsOpen;

        public void Close() => port.Close();

        protected override void Reset() { if (port.IsOpen) port.DiscardInBuffer(); }

        protected override byte[] Exchange(byte station, byte[] pdu)
        {
            if (!port.IsOpen) port.Open();
            port.DiscardInBuffer();
            var frame = ModbusFrame.Rtu(station, pdu);
            Log("Send", frame);
            port.Write(frame, 0, frame.Length);
            var resp = ModbusFrame.ReadRtu(n => ModbusFrame.ReadExact(port.BaseStream, n), false);
            Log("Recv", resp);
            return resp[1..^2];
        }
    }
}
