// HslCommunication replacement: a client of a PLC addressed in 16-bit words (Omron FINS, Panasonic Mewtocol, Yokogawa Link)
// over TCP or UDP: connect/close, one request at a time, typed reads/writes built on the protocol's word and bit requests.
// Bad addresses fail with ErrorCode 10000, error answers of the device with the device's code.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using HslCommunication.LogNet;

namespace HslCommunication.Core.Device
{
    public abstract class DeviceWordNet
    {
        private readonly object sync = new object();
        private readonly string host;
        private readonly int port;
        private readonly bool udp;
        private Socket socket;
        private NetworkStream stream;

        public int ConnectTimeOut { get; set; } = 10000;
        public int ReceiveTimeOut { get; set; } = 5000;
        public ILogNet LogNet { get; set; }
        public ByteTransform ByteTransform { get; }

        protected DeviceWordNet(string host, int port, DataFormat format, bool udp = false)
        {
            this.host = host;
            this.port = port;
            this.udp = udp;
            ByteTransform = new ByteTransform(format);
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
            stream?.Dispose();
            socket?.Dispose();
            (stream, socket) = (null, null);
            return OperateResult.Ok();
        }

        private void Open()
        {
            var s = udp ? new Socket(SocketType.Dgram, ProtocolType.Udp) : new Socket(SocketType.Stream, ProtocolType.Tcp);
            try { s.ConnectAsync(host, port).WaitAsync(TimeSpan.FromMilliseconds(ConnectTimeOut)).GetAwaiter().GetResult(); }
            catch { s.Dispose(); throw; }
            s.ReceiveTimeout = ReceiveTimeOut;
            socket = s;
            if (udp) return;
            stream = new NetworkStream(s) { ReadTimeout = ReceiveTimeOut };
            OnConnected();
        }

        // Protocol handshake after the TCP connect (FINS/TCP node addresses).
        protected virtual void OnConnected() { }

        protected void Send(byte[] frame)
        {
            LogNet?.WriteDebug(GetType().Name, $"Send : {BitConverter.ToString(frame).Replace('-', ' ')}");
            socket.Send(frame);
        }

        protected byte[] Received(byte[] frame)
        {
            LogNet?.WriteDebug(GetType().Name, $"Recv : {BitConverter.ToString(frame).Replace('-', ' ')}");
            return frame;
        }

        protected byte[] ReceiveExact(int count)
        {
            var b = new byte[count];
            stream.ReadExactly(b);
            return b;
        }

        protected byte[] ReceiveDatagram()
        {
            var b = new byte[2048];
            return b[..socket.Receive(b)];
        }

        // Runs one request (opening the connection first when needed); a failed exchange drops the connection.
        private OperateResult<T> Run<T>(Func<T> request)
        {
            if (Authorization.Expired) return new OperateResult<T>(Authorization.ExpiredMessage);
            lock (sync)
            {
                try
                {
                    if (socket == null) Open();
                    return OperateResult<T>.Ok(request());
                }
                catch (FormatException ex) { return new OperateResult<T>(10000, ex.Message); }
                catch (DeviceError ex) { return new OperateResult<T>(ex.Code, ex.Message); }
                catch (Exception ex) { ConnectClose(); return new OperateResult<T>(ex.Message); }
            }
        }

        // The protocol's requests: `length` words as the device sends them, bits, and their writes.
        protected abstract byte[] ReadWords(string address, ushort length);
        protected abstract void WriteWords(string address, byte[] value);
        protected abstract bool[] ReadBits(string address, ushort length);
        protected abstract void WriteBit(string address, bool value);

        public OperateResult<byte[]> Read(string address, ushort length) => Run(() => ReadWords(address, length));
        public Task<OperateResult<byte[]>> ReadAsync(string address, ushort length) => Task.Run(() => Read(address, length));
        public OperateResult<bool> ReadBool(string address) => Run(() => ReadBits(address, 1)[0]);
        public Task<OperateResult<bool[]>> ReadBoolAsync(string address, ushort length) => Task.Run(() => Run(() => ReadBits(address, length)));
        public OperateResult Write(string address, bool value) => Run(() => { WriteBit(address, value); return true; });

        private OperateResult<T[]> Read<T>(string address, ushort length, int size, Func<byte[], int, int, T[]> trans) =>
            Run(() => trans(ReadWords(address, (ushort)(length * size / 2)), 0, length));

        private OperateResult<T> ReadOne<T>(string address, int size, Func<byte[], int, int, T[]> trans)
        {
            var r = Read(address, 1, size, trans);
            return r.IsSuccess ? OperateResult<T>.Ok(r.Content[0]) : OperateResult<T>.From(r);
        }

        public OperateResult<short> ReadInt16(string address) => ReadOne(address, 2, ByteTransform.TransInt16);
        public OperateResult<ushort> ReadUInt16(string address) => ReadOne(address, 2, ByteTransform.TransUInt16);
        public OperateResult<int> ReadInt32(string address) => ReadOne(address, 4, ByteTransform.TransInt32);
        public OperateResult<uint> ReadUInt32(string address) => ReadOne(address, 4, ByteTransform.TransUInt32);
        public OperateResult<long> ReadInt64(string address) => ReadOne(address, 8, ByteTransform.TransInt64);
        public OperateResult<ulong> ReadUInt64(string address) => ReadOne(address, 8, ByteTransform.TransUInt64);
        public OperateResult<float> ReadFloat(string address) => ReadOne(address, 4, ByteTransform.TransSingle);
        public OperateResult<double> ReadDouble(string address) => ReadOne(address, 8, ByteTransform.TransDouble);

        public Task<OperateResult<short[]>> ReadInt16Async(string address, ushort length) => Task.Run(() => Read(address, length, 2, ByteTransform.TransInt16));
        public Task<OperateResult<ushort[]>> ReadUInt16Async(string address, ushort length) => Task.Run(() => Read(address, length, 2, ByteTransform.TransUInt16));
        public Task<OperateResult<int[]>> ReadInt32Async(string address, ushort length) => Task.Run(() => Read(address, length, 4, ByteTransform.TransInt32));
        public Task<OperateResult<uint[]>> ReadUInt32Async(string address, ushort length) => Task.Run(() => Read(address, length, 4, ByteTransform.TransUInt32));
        public Task<OperateResult<long[]>> ReadInt64Async(string address, ushort length) => Task.Run(() => Read(address, length, 8, ByteTransform.TransInt64));
        public Task<OperateResult<ulong[]>> ReadUInt64Async(string address, ushort length) => Task.Run(() => Read(address, length, 8, ByteTransform.TransUInt64));
        public Task<OperateResult<float[]>> ReadFloatAsync(string address, ushort length) => Task.Run(() => Read(address, length, 4, ByteTransform.TransSingle));
        public Task<OperateResult<double[]>> ReadDoubleAsync(string address, ushort length) => Task.Run(() => Read(address, length, 8, ByteTransform.TransDouble));

        // `length` words decoded with `encoding`.
        public OperateResult<string> ReadString(string address, ushort length, Encoding encoding)
        {
            var r = Read(address, length);
            return r.IsSuccess ? OperateResult<string>.Ok(encoding.GetString(r.Content)) : OperateResult<string>.From(r);
        }

        private OperateResult Write(string address, int size, Action<byte[]> put)
        {
            var b = new byte[size];
            put(b);
            return Run(() => { WriteWords(address, ByteTransform.Order(b)); return true; });
        }

        public OperateResult Write(string address, short value) => Write(address, 2, b => BinaryPrimitives.WriteInt16BigEndian(b, value));
        public OperateResult Write(string address, ushort value) => Write(address, 2, b => BinaryPrimitives.WriteUInt16BigEndian(b, value));
        public OperateResult Write(string address, int value) => Write(address, 4, b => BinaryPrimitives.WriteInt32BigEndian(b, value));
        public OperateResult Write(string address, uint value) => Write(address, 4, b => BinaryPrimitives.WriteUInt32BigEndian(b, value));
        public OperateResult Write(string address, long value) => Write(address, 8, b => BinaryPrimitives.WriteInt64BigEndian(b, value));
        public OperateResult Write(string address, ulong value) => Write(address, 8, b => BinaryPrimitives.WriteUInt64BigEndian(b, value));
        public OperateResult Write(string address, float value) => Write(address, 4, b => BinaryPrimitives.WriteSingleBigEndian(b, value));
        public OperateResult Write(string address, double value) => Write(address, 8, b => BinaryPrimitives.WriteDoubleBigEndian(b, value));

        // The string's bytes, cut or zero-padded to `length` bytes (rounded up to whole words).
        public OperateResult Write(string address, string value, int length, Encoding encoding)
        {
            var b = new byte[(length + 1) / 2 * 2];
            var s = encoding.GetBytes(value ?? "");
            Array.Copy(s, b, Math.Min(s.Length, b.Length));
            return Run(() => { WriteWords(address, b); return true; });
        }
    }

    // An error code the device answered with.
    internal class DeviceError : Exception
    {
        public int Code { get; }
        public DeviceError(int code, string message) : base(message) { Code = code; }
    }
}
