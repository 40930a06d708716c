// HslCommunication replacement: SECS/HSMS host (active side) on TCP: Select.req on connect, SxFy data messages
// (4-byte length, 10-byte header: session, W-bit + stream, function, PType, SType, system bytes), replies matched by
// system bytes, Linktest.req answered while waiting.
using System.Buffers.Binary;
using System.Net.Sockets;
using HslCommunication.Secs.Types;

namespace HslCommunication.Secs
{
    public class SecsHsms
    {
        private readonly object sync = new object();
        private readonly string host;
        private readonly int port;
        private NetworkStream stream;
        private uint system;

        public int ReceiveTimeOut { get; set; } = 5000;

        public SecsHsms(string ipAddress, int port) { host = ipAddress; this.port = port; }

        private void SendMessage(byte sessionHigh, byte streamByte, byte function, byte sType, uint systemBytes, byte[] body)
        {
            var f = new byte[14 + body.Length];
            BinaryPrimitives.WriteUInt32BigEndian(f, (uint)(10 + body.Length));
            f[4] = sessionHigh; f[5] = 0; f[6] = streamByte; f[7] = function; f[9] = sType;
            BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(10), systemBytes);
            body.CopyTo(f, 14);
            stream.Write(f);
        }

        private byte[] ReceiveMessage()
        {
            var length = new byte[4];
            stream.ReadExactly(length);
            var m = new byte[BinaryPrimitives.ReadUInt32BigEndian(length)];
            stream.ReadExactly(m);
            return m;
        }

        private void Open()
        {
            var c = new TcpClient();
            c.ConnectAsync(host, port).WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();
            stream = c.GetStream();
            stream.ReadTimeout = ReceiveTimeOut;
            SendMessage(0xFF, 0, 0, 1, ++system, Array.Empty<byte>());
            var r = ReceiveMessage();
            if (r[5] != 2 || r[3] != 0) throw new IOException($"HSMS select refused (status {r[3]})");
        }

        public OperateResult ConnectServer()
        {
            lock (sync)
            {
                ConnectClose();
                try { Open(); return OperateResult.Ok(); }
                catch (Exception ex) { ConnectClose(); return new OperateResult(ex.Message); }
            }
        }

        public OperateResult ConnectClose()
        {
            try { if (stream != null) SendMessage(0xFF, 0, 0, 9, ++system, Array.Empty<byte>()); } catch (IOException) { }
            stream?.Socket.Dispose();
            stream = null;
            return OperateResult.Ok();
        }

        // Sends SxFy with `data` as its body; with `back` (W-bit) waits for the reply SxF(y+1), else returns an empty message.
        public OperateResult<SecsMessage> ReadSecsMessage(byte stream, byte function, SecsValue data, bool back)
        {
            if (Authorization.Expired) return new OperateResult<SecsMessage>(Authorization.ExpiredMessage);
            lock (sync)
            {
                try
                {
                    if (this.stream == null) Open();
                    uint id = ++system;
                    SendMessage(0, (byte)(stream | (back ? 0x80 : 0)), function, 0, id, data.ToBytes());
                    while (back)
                    {
                        var m = ReceiveMessage();
                        uint sys = BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(6));
                        if (m[5] == 5) SendMessage(0xFF, 0, 0, 6, sys, Array.Empty<byte>());
                        else if (m[5] == 0 && sys == id)
                            return OperateResult<SecsMessage>.Ok(new SecsMessage { StreamNo = (byte)(m[2] & 0x7F), FunctionNo = m[3], WBit = m[2] >= 0x80, Body = m[10..] });
                    }
                    return OperateResult<SecsMessage>.Ok(new SecsMessage { StreamNo = stream, FunctionNo = function });
                }
                catch (FormatException ex) { return new OperateResult<SecsMessage>(10000, ex.Message); }
                catch (Exception ex) { ConnectClose(); return new OperateResult<SecsMessage>(ex.Message); }
            }
        }
    }
}
