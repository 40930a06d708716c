// HslCommunication replacement: a PLC client on one TCP connection: connect/close, one request at a time, typed
// reads/writes built on the subclass's byte reads/writes and its ByteTransform. Bad addresses fail with ErrorCode 10000.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using HslCommunication.Core;
using HslCommunication.LogNet;

namespace HslCommunication.Core.Device
{
    public abstract class DeviceTcpNet
    {
        private readonly object sync = new object();
        protected NetworkStream stream;

        public string IpAddress { get; set; }
        public int Port { get; set; }
        public int ConnectTimeOut { get; set; } = 10000;
        public int ReceiveTimeOut { get; set; } = 5000;
        public ByteTransform ByteTransform { get; protected set; } = new ByteTransform(DataFormat.ABCD);
        public ILogNet LogNet { get; set; }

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
            stream?.Socket.Dispose();
            stream?.Dispose();
            stream = null;
            return OperateResult.Ok();
        }

        private void Open()
        {
            var s = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try { s.ConnectAsync(IpAddress, Port).WaitAsync(TimeSpan.FromMilliseconds(ConnectTimeOut)).GetAwaiter().GetResult(); }
            catch { s.Dispose(); throw; }
            stream = new NetworkStream(s, true) { ReadTimeout = ReceiveTimeOut };
            OnConnected();
        }

        // Protocol handshake after the TCP connect (e.g. S7's COTP connection and PDU negotiation).
        protected virtual void OnConnected() { }

        // Runs one request on the open connection (opening it first when needed); a failed exchange drops the connection.
        protected OperateResult<T> Exchange<T>(Func<T> request)
        {
            if (Authorization.Expired) return new OperateResult<T>(Authorization.ExpiredMessage);
            lock (sync)
            {
                try
                {
                    if (stream == null) Open();
                    return OperateResult<T>.Ok(request());
                }
                catch (FormatException ex) { return new OperateResult<T>(10000, ex.Message); }
                catch (PlcException ex) { return new OperateResult<T>(ex.Code, ex.Message); }
                catch (Exception ex) { ConnectClose(); return new OperateResult<T>(ex.Message); }
            }
        }

        protected OperateResult Exchange(Action request) => Exchange(() => { request(); return true; });

        protected byte[] Send(byte[] frame)
        {
            LogNet?.WriteDebug(GetType().Name, $"Send : {BitConverter.ToString(frame).Replace('-', ' ')}");
            stream.Write(frame);
            return frame;
        }

        protected byte[] Receive(int count)
        {
            var b = new byte[count];
            stream.ReadExactly(b);
            return b;
        }

        protected void LogReceived(byte[] frame) => LogNet?.WriteDebug(GetType().Name, $"Recv : {BitConverter.ToString(frame).Replace('-', ' ')}");

        public abstract OperateResult<byte[]> Read(string address, ushort length);
        public abstract OperateResult Write(string address, byte[] value);
        public abstract OperateResult<bool> ReadBool(string address);
        public abstract OperateResult Write(string address, bool value);

        private OperateResult<T> Read<T>(string address, int size, Func<byte[], T> convert)
        {
            var r = Read(address, (ushort)size);
            return r.IsSuccess ? OperateResult<T>.Ok(convert(ByteTransform.Order(r.Content))) : OperateResult<T>.From(r);
        }

        public OperateResult<byte> ReadByte(string address) => Read(address, 1, b => b[0]);
        public OperateResult<short> ReadInt16(string address) => Read(address, 2, b => BinaryPrimitives.ReadInt16BigEndian(b));
        public OperateResult<ushort> ReadUInt16(string address) => Read(address, 2, b => BinaryPrimitives.ReadUInt16BigEndian(b));
        public OperateResult<int> ReadInt32(string address) => Read(address, 4, b => BinaryPrimitives.ReadInt32BigEndian(b));
        public OperateResult<uint> ReadUInt32(string address) => Read(address, 4, b => BinaryPrimitives.ReadUInt32BigEndian(b));
        public OperateResult<long> ReadInt64(string address) => Read(address, 8, b => BinaryPrimitives.ReadInt64BigEndian(b));
        public OperateResult<ulong> ReadUInt64(string address) => Read(address, 8, b => BinaryPrimitives.ReadUInt64BigEndian(b));
        public OperateResult<float> ReadFloat(string address) => Read(address, 4, b => BinaryPrimitives.ReadSingleBigEndian(b));
        public OperateResult<double> ReadDouble(string address) => Read(address, 8, b => BinaryPrimitives.ReadDoubleBigEndian(b));

        // `length` bytes decoded with `encoding`.
        public OperateResult<string> ReadString(string address, ushort length, Encoding encoding)
        {
            var r = Read(address, length);
            return r.IsSuccess ? OperateResult<string>.Ok(encoding.GetString(r.Content)) : OperateResult<string>.From(r);
        }

        private OperateResult Write(string address, int size, Action<byte[]> put)
        {
            var b = new byte[size];
            put(b);
            return Write(address, ByteTransform.Order(b));
        }

        public OperateResult Write(string address, byte value) => Write(address, new[] { value });
        public OperateResult Write(string address, short value) => Write(address, 2, b => BinaryPrimitives.WriteInt16BigEndian(b, value));
        public OperateResult Write(string address, ushort value) => Write(address, 2, b => BinaryPrimitives.WriteUInt16BigEndian(b, value));
        public OperateResult Write(string address, int value) => Write(address, 4, b => BinaryPrimitives.WriteInt32BigEndian(b, value));
        public OperateResult Write(string address, uint value) => Write(address, 4, b => BinaryPrimitives.WriteUInt32BigEndian(b, value));
        public OperateResult Write(string address, long value) => Write(address, 8, b => BinaryPrimitives.WriteInt64BigEndian(b, value));
        public OperateResult Write(string address, ulong value) => Write(address, 8, b => BinaryPrimitives.WriteUInt64BigEndian(b, value));
        public OperateResult Write(string address, float value) => Write(address, 4, b => BinaryPrimitives.WriteSingleBigEndian(b, value));
        public OperateResult Write(string address, double value) => Write(address, 8, b => BinaryPrimitives.WriteDoubleBigEndian(b, value));

        // The string's bytes, cut or zero-padded to `length` bytes.
        public OperateResult Write(string address, string value, int length, Encoding encoding)
        {
            var b = new byte[length];
            var s = encoding.GetBytes(value ?? "");
            Array.Copy(s, b, Math.Min(s.Length, length));
            return Write(address, b);
        }
    }

    // An error the device answered with (its code and text).
    public class PlcException : Exception
    {
        public int Code { get; }
        public PlcException(int code, string message) : base(message) { Code = code; }
    }
}
