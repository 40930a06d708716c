// Replacement for lib60870's CS104 client connection: IEC 60870-5-104 over TCP (STARTDT, I/S/U frames, k/w windows, t1-t3 timers).
using System.Net.Sockets;
using lib60870.CS101;

namespace lib60870.CS104
{
    public class APCIParameters
    {
        public int K { get; set; } = 12;
        public int W { get; set; } = 8;
        public int T0 { get; set; } = 10;
        public int T1 { get; set; } = 15;
        public int T2 { get; set; } = 10;
        public int T3 { get; set; } = 20;
    }

    public enum ConnectionEvent { OPENED, CLOSED, STARTDT_CON_RECEIVED, STOPDT_CON_RECEIVED }

    public delegate void ConnectionHandler(object parameter, ConnectionEvent connectionEvent);

    public class Connection
    {
        private readonly string hostname;
        private readonly int tcpPort;
        private readonly APCIParameters apci;
        private readonly ApplicationLayerParameters alp;
        private readonly object sendLock = new object();
        private Socket socket;
        private int connectTimeout;
        private ASDUReceivedHandler asduHandler;
        private object asduParameter;
        private ConnectionHandler connectionHandler;
        private object connectionParameter;
        private volatile bool closed;
        // sequence numbers (mod 32768), received I frames not yet confirmed, and the times the t1/t2/t3 timers run from
        private int sendCount, receiveCount, ackedCount, unconfirmedReceived;
        private bool uPending;
        private DateTime lastReceived, firstUnconfirmedReceived, iSince, uSince;

        public bool AutoReconnect { get; set; }
        public int ReconnectInterval { get; set; } = 1000;
        public bool IsRunning { get; private set; }
        public string LastCloseReason { get; private set; }

        public Connection(string hostname, int tcpPort, APCIParameters apciParameters, ApplicationLayerParameters alParameters)
        {
            this.hostname = hostname;
            this.tcpPort = tcpPort;
            apci = apciParameters;
            alp = alParameters;
            connectTimeout = apci.T0 * 1000;
        }

        public void SetConnectTimeout(int millies) => connectTimeout = millies;

        public void SetASDUReceivedHandler(ASDUReceivedHandler handler, object parameter)
        {
            asduHandler = handler;
            asduParameter = parameter;
        }

        public void SetConnectionHandler(ConnectionHandler handler, object parameter)
        {
            connectionHandler = handler;
            connectionParameter = parameter;
        }

        // Opens the TCP link, then sends STARTDT act; throws when the peer can't be reached within the connect timeout.
        public void Connect()
        {
            Socket s = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                if (!s.ConnectAsync(hostname, tcpPort).Wait(connectTimeout))
                    throw new TimeoutException($"Connect to {hostname}:{tcpPort} timed out.");
            }
            catch
            {
                s.Dispose();
                throw;
            }
            lock (sendLock)
            {
                socket = s;
                sendCount = receiveCount = ackedCount = unconfirmedReceived = 0;
                uPending = false;
                lastReceived = DateTime.Now;
                IsRunning = true;
            }
            LastCloseReason = null;
            new Thread(() => Receive(s)) { IsBackground = true }.Start();
            connectionHandler?.Invoke(connectionParameter, ConnectionEvent.OPENED);
            SendU(0x07);
        }

        public void Close()
        {
            closed = true;
            Socket s;
            lock (sendLock)
            {
                s = socket;
                socket = null;
                IsRunning = false;
            }
            if (s != null)
            {
                s.Close();
                connectionHandler?.Invoke(connectionParameter, ConnectionEvent.CLOSED);
            }
        }

        public void SendInterrogationCommand(CauseOfTransmission cot, int ca, byte qoi)
        {
            SendI(ASDU.Encode(alp, TypeID.C_IC_NA_1, cot, ca, 0, new[] { qoi }));
        }

        public void SendControlCommand(CauseOfTransmission cot, int ca, InformationObject sc)
        {
            (TypeID type, byte[] element) = sc.Encode();
            SendI(ASDU.Encode(alp, type, cot, ca, sc.ObjectAddress, element));
        }

        private void SendI(byte[] asdu)
        {
            lock (sendLock)
            {
                if (!IsRunning)
                    throw new InvalidOperationException("Not connected.");
                if ((sendCount - ackedCount + 32768) % 32768 >= apci.K)
                    throw new InvalidOperationException($"Flow control: {apci.K} I frames not confirmed.");
                if (sendCount == ackedCount)
                    iSince = DateTime.Now;
                socket.Send([0x68, (byte)(asdu.Length + 4), (byte)(sendCount << 1), (byte)(sendCount >> 7), (byte)(receiveCount << 1), (byte)(receiveCount >> 7), .. asdu]);
                sendCount = (sendCount + 1) % 32768;
                unconfirmedReceived = 0;
            }
        }

        private void SendS()
        {
            socket.Send(new byte[] { 0x68, 4, 1, 0, (byte)(receiveCount << 1), (byte)(receiveCount >> 7) });
            unconfirmedReceived = 0;
        }

        // U frames: 0x07 STARTDT act, 0x43 TESTFR act (both wait for a con within t1), 0x83 TESTFR con
        private void SendU(byte function)
        {
            lock (sendLock)
            {
                socket?.Send(new byte[] { 0x68, 4, function, 0, 0, 0 });
                if (function != 0x83)
                {
                    uPending = true;
                    uSince = DateTime.Now;
                }
            }
        }

        private void Confirmed(byte[] f)
        {
            ackedCount = (f[4] | f[5] << 8) >> 1;
            iSince = DateTime.Now;
        }

        private void Receive(Socket s)
        {
            string reason;
            byte[] f = new byte[256];
            try
            {
                while (true)
                {
                    if (!s.Poll(100000, SelectMode.SelectRead))
                    {
                        if ((reason = CheckTimers()) != null)
                            break;
                        continue;
                    }
                    if (!Read(s, f, 0, 2) || f[0] != 0x68 || !Read(s, f, 2, f[1]))
                    {
                        reason = "Connection closed by the peer.";
                        break;
                    }
                    lastReceived = DateTime.Now;
                    if ((f[2] & 1) == 0)
                    {
                        lock (sendLock)
                        {
                            receiveCount = (((f[2] | f[3] << 8) >> 1) + 1) % 32768;
                            Confirmed(f);
                            if (unconfirmedReceived++ == 0)
                                firstUnconfirmedReceived = DateTime.Now;
                            if (unconfirmedReceived >= apci.W)
                                SendS();
                        }
                        asduHandler?.Invoke(asduParameter, new ASDU(alp, f[6..(f[1] + 2)]));
                    }
                    else if ((f[2] & 3) == 1)
                    {
                        lock (sendLock)
                            Confirmed(f);
                    }
                    else
                    {
                        if (f[2] == 0x43)
                            SendU(0x83);
                        else
                            lock (sendLock)
                                uPending = false;
                        if (f[2] == 0x0B)
                            connectionHandler?.Invoke(connectionParameter, ConnectionEvent.STARTDT_CON_RECEIVED);
                        else if (f[2] == 0x23)
                            connectionHandler?.Invoke(connectionParameter, ConnectionEvent.STOPDT_CON_RECEIVED);
                    }
                }
            }
            catch (Exception ex)
            {
                reason = ex.Message;
            }
            Lost(s, reason);
        }

        private static bool Read(Socket s, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = s.Receive(buffer, offset, count, SocketFlags.None);
                if (n == 0)
                    return false;
                offset += n;
                count -= n;
            }
            return true;
        }

        // t1: a frame not confirmed in time closes the link; t2: confirm received I frames; t3: test an idle link
        private string CheckTimers()
        {
            DateTime now = DateTime.Now;
            lock (sendLock)
            {
                if ((uPending && (now - uSince).TotalSeconds >= apci.T1) || (sendCount != ackedCount && (now - iSince).TotalSeconds >= apci.T1))
                    return "T1 timeout.";
                if (unconfirmedReceived > 0 && (now - firstUnconfirmedReceived).TotalSeconds >= apci.T2)
                    SendS();
                if (!uPending && (now - lastReceived).TotalSeconds >= apci.T3)
                    SendU(0x43);
            }
            return null;
        }

        private void Lost(Socket s, string reason)
        {
            lock (sendLock)
            {
                if (socket != s)
                    return;
                socket = null;
                IsRunning = false;
            }
            s.Close();
            LastCloseReason = reason;
            connectionHandler?.Invoke(connectionParameter, ConnectionEvent.CLOSED);
            if (AutoReconnect)
            {
                new Thread(() =>
                {
                    while (!closed && !IsRunning)
                    {
                        Thread.Sleep(ReconnectInterval > 0 ? ReconnectInterval : 1000);
                        try { if (!closed) Connect(); } catch { }
                    }
                }) { IsBackground = true }.Start();
            }
        }
    }
}
