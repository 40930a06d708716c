// Plain stand-in for the stepfunc dnp3 master channel (not served): one connection (TCP endpoint or serial device) to the
// stand-in outstation, requests as JSON lines {"fc","address","headers"}, replies {"points":[{"t","i","v"}]} or {"error"}.
// Startup integrity poll on connect, periodic polls, reads, writes and direct operates (no select-before-operate); no
// link/transport layers, events or unsolicited data.
using System.Net.Sockets;
using System.Text.Json;

namespace dnp3
{
    public class MasterChannel
    {
        // state: 0 connecting, 1 connected, 2 failed/lost, 3 disabled, 4 shut down
        private readonly Func<Stream> open;
        private readonly Action<int> state;
        private readonly TimeSpan retryDelay;
        private readonly Dictionary<ushort, (AssociationConfig config, IReadHandler handler)> associations = new();
        private readonly List<(AssociationId id, Request request, TimeSpan period)> polls = new();
        private readonly SemaphoreSlim io = new(1, 1);
        private CancellationTokenSource cts;
        private Stream stream;
        private StreamReader reader;

        private MasterChannel(Func<Stream> open, Action<int> state, TimeSpan retryDelay)
        {
            this.open = open;
            this.state = state;
            this.retryDelay = retryDelay;
        }

        public static MasterChannel CreateTcpChannel(Runtime runtime, LinkErrorMode linkErrorMode, MasterChannelConfig config, EndpointList endpoints, ConnectStrategy connectStrategy, IClientStateListener listener)
        {
            var endpoint = endpoints.Endpoints[0];
            var colon = endpoint.LastIndexOf(':');
            ClientState[] states = { ClientState.Connecting, ClientState.Connected, ClientState.WaitAfterFailedConnect, ClientState.Disabled, ClientState.Shutdown };
            return new(() =>
            {
                var client = new TcpClient();
                client.Connect(endpoint[..colon], int.Parse(endpoint[(colon + 1)..]));
                return client.GetStream();
            }, s => listener.OnChange(states[s]), connectStrategy.ReconnectDelay);
        }

        public static MasterChannel CreateSerialChannel(Runtime runtime, MasterChannelConfig config, string path, SerialSettings serialSettings, TimeSpan openRetryDelay, IPortStateListener listener)
        {
            PortState[] states = { PortState.Wait, PortState.Open, PortState.Wait, PortState.Disabled, PortState.Shutdown };
            return new(() => new FileStream(path, FileMode.Open, FileAccess.ReadWrite), s => listener.OnChange(states[s]), openRetryDelay);
        }

        public AssociationId AddAssociation(ushort address, AssociationConfig config, IReadHandler readHandler, IAssociationHandler associationHandler, IAssociationInformation associationInformation)
        {
            associations[address] = (config, readHandler);
            return new AssociationId { Address = address };
        }

        public PollId AddPoll(AssociationId id, Request request, TimeSpan period)
        {
            lock (polls) polls.Add((id, request, period));
            return new PollId { Association = id.Address, Id = (ulong)polls.Count };
        }

        public void Enable()
        {
            if (cts != null) return;
            cts = new CancellationTokenSource();
            var token = cts.Token;
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    state(0);
                    try
                    {
                        stream = open();
                        reader = new StreamReader(stream);
                    }
                    catch (Exception)
                    {
                        state(2);
                        await Task.Delay(retryDelay, token).ContinueWith(_ => { });
                        continue;
                    }
                    state(1);
                    try
                    {
                        foreach (var (address, (config, _)) in associations.ToList())
                        {
                            var c = config.StartupIntegrityClasses;
                            await Transact(new AssociationId { Address = address }, FunctionCode.Read,
                                Request.ClassRequest(c.Class0, c.Events.Class1, c.Events.Class2, c.Events.Class3), ReadType.StartupIntegrity);
                        }
                        var due = new Dictionary<int, DateTime>();
                        while (!token.IsCancellationRequested)
                        {
                            List<(AssociationId id, Request request, TimeSpan period)> list;
                            lock (polls) list = polls.ToList();
                            for (int i = 0; i < list.Count; i++)
                                if (DateTime.UtcNow >= due.GetValueOrDefault(i))
                                {
                                    due[i] = DateTime.UtcNow + list[i].period;
                                    await Transact(list[i].id, FunctionCode.Read, list[i].request, ReadType.PeriodicPoll);
                                }
                            await Task.Delay(50, token).ContinueWith(_ => { });
                        }
                    }
                    catch (Exception) when (!token.IsCancellationRequested)
                    {
                        state(2);
                        Close();
                        await Task.Delay(retryDelay, token).ContinueWith(_ => { });
                    }
                }
            });
        }

        public void Disable()
        {
            cts?.Cancel();
            cts = null;
            Close();
            state(3);
        }

        public void Shutdown()
        {
            Disable();
            state(4);
        }

        public Task<Nothing> Read(AssociationId id, Request request) => Transact(id, FunctionCode.Read, request, ReadType.SinglePoll);

        public Task<Nothing> SendAndExpectEmptyResponse(AssociationId id, FunctionCode function, Request request) => Transact(id, function, request, null);

        public Task<Nothing> Operate(AssociationId id, CommandMode mode, CommandSet commands) => Transact(id, FunctionCode.DirectOperate, commands.Request, null);

        private void Close()
        {
            var s = stream;
            stream = null;
            s?.Dispose();
        }

        // One request/response exchange; read responses go to the association's read handler, type by type
        private async Task<Nothing> Transact(AssociationId id, FunctionCode function, Request request, ReadType? readType)
        {
            await io.WaitAsync();
            JsonElement reply;
            try
            {
                var s = stream ?? throw new IOException("No connection");
                var line = JsonSerializer.Serialize(new { fc = function.ToString(), address = id.Address, headers = request.Headers }) + "\n";
                await s.WriteAsync(System.Text.Encoding.UTF8.GetBytes(line));
                reply = JsonDocument.Parse(await reader.ReadLineAsync() ?? throw new IOException("Connection closed")).RootElement;
            }
            finally
            {
                io.Release();
            }
            if (reply.TryGetProperty("error", out var error)) throw new Exception(error.GetString());
            if (readType == null || !associations.TryGetValue(id.Address, out var association)) return Nothing.Value;

            var handler = association.handler;
            var points = reply.GetProperty("points").EnumerateArray().ToList();
            List<T> Points<T, V>(string type, Func<JsonElement, V> value) where T : Point<V>, new() =>
                points.Where(p => p.GetProperty("t").GetString() == type)
                    .Select(p => new T { Index = p.GetProperty("i").GetUInt16(), Value = value(p.GetProperty("v")) }).ToList();
            var header = new ResponseHeader();
            handler.BeginFragment(readType.Value, header);
            handler.HandleBinaryInput(new HeaderInfo { Group = 1, Variation = 2 }, Points<BinaryInput, bool>("BI", v => v.GetBoolean()));
            handler.HandleDoubleBitBinaryInput(new HeaderInfo { Group = 3, Variation = 2 }, Points<DoubleBitBinaryInput, DoubleBit>("DBBI", v => (DoubleBit)v.GetInt32()));
            handler.HandleBinaryOutputStatus(new HeaderInfo { Group = 10, Variation = 2 }, Points<BinaryOutputStatus, bool>("BO", v => v.GetBoolean()));
            handler.HandleAnalogInput(new HeaderInfo { Group = 30, Variation = 6 }, Points<AnalogInput, double>("AI", v => v.GetDouble()));
            handler.HandleAnalogOutputStatus(new HeaderInfo { Group = 40, Variation = 4 }, Points<AnalogOutputStatus, double>("AO", v => v.GetDouble()));
            handler.EndFragment(readType.Value, header);
            return Nothing.Value;
        }
    }
}
