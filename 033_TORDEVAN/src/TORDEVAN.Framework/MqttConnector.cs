// MqttConnector: the MQTT client (MQTTnet) behind Tag, Tags and Status.
// Topics: xda.json://{src}/{dst}/{name}, src = {project}.{application}.{uniqueId} for multipub
// topics and {project} for plain tag topics; dst = project, role or targeted receiver.
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace TORDEVAN
{
    public class MqttConnector : TagConnector
    {
        private const string Scheme = "xda.json://";
        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        private IMqttClient client;
        private OnChange cbData;
        private OnConnect cbConnect;
        private OnSubscribed cbSubscribe;
        private string server;
        private ConnectionState? reported;
        private volatile bool closing;
        private int pending;
        private CancellationTokenSource cts;
        private readonly SemaphoreSlim connectLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim syncLock = new SemaphoreSlim(1, 1);
        private readonly Channel<MqttApplicationMessage> outbox = Channel.CreateUnbounded<MqttApplicationMessage>();
        private readonly TagOnChangeHandler cache = new TagOnChangeHandler();
        private readonly HashSet<string> baseTopics = new HashSet<string>();
        private readonly Dictionary<string, string> registered = new Dictionary<string, string>();
        private readonly HashSet<string> seeds = new HashSet<string>();
        private readonly HashSet<string> active = new HashSet<string>();
        private Action<string> statusSeed;
        private Action<string, string> dataSeed;

        public ConnectorOption option { get; private set; }
        public string failedReason { get; private set; }
        public bool lwtDropped { get; private set; }
        public int PendingPublishCount => Volatile.Read(ref pending);

        //  {project}.{application}.{uniqueId}: this client's identity in multipub topics
        private string Source => string.Join(".", new[] { option.projectName, option.application, option.uniqueId }.Where(x => !string.IsNullOrWhiteSpace(x)));

        private string WillTopic => !string.IsNullOrWhiteSpace(option.willTopic) ? option.willTopic
            : $"{Scheme}{(string.IsNullOrWhiteSpace(option.redundancyGuid) ? Source : $"{option.projectName}.{option.application}.{option.redundancyGuid}")}/{option.projectName}/onfail";

        private bool UseWill => option.lwt && !option.readOnly;

        public async Task<bool> Connect(ConnectorOption option, OnChange cbData, OnConnect cbConnect, OnSubscribed cbSubscribe = null)
        {
            this.option = option;
            this.cbData = cbData;
            this.cbConnect = cbConnect;
            this.cbSubscribe = cbSubscribe;
            server = $"{option.server}:{option.port}";
            if (!option.customTopicsOnly)
            {
                baseTopics.Add($"{Scheme}+/+/onchange");
                baseTopics.Add($"{Scheme}+/+/oninit");
                if (!string.IsNullOrWhiteSpace(option.configHash))
                {
                    baseTopics.Add($"{Scheme}+/{option.configHash}/onidle");
                    baseTopics.Add($"{Scheme}+/{option.projectName}/onfail");
                }
            }
            if (option.customTopics != null)
            {
                baseTopics.UnionWith(option.customTopics.Where(x => !string.IsNullOrWhiteSpace(x)));
            }

            client = new MqttClientFactory().CreateMqttClient();
            client.ApplicationMessageReceivedAsync += OnMessage;
            client.DisconnectedAsync += OnDisconnected;
            cts = new CancellationTokenSource();
            _ = Task.Run(() => PublishLoop(cts.Token));
            await TryConnect();
            _ = Task.Run(() => KeepConnected(cts.Token));
            return true;
        }

        public async Task Disconnect()
        {
            if (client == null || closing)
            {
                return;
            }
            for (int i = 0; i < 20 && PendingPublishCount > 0 && client.IsConnected; i++)
            {
                await Task.Delay(50);
            }
            closing = true;
            cts.Cancel();
            try
            {
                if (client.IsConnected)
                {
                    await client.DisconnectAsync();
                }
            }
            catch (Exception)
            {
            }
            client.Dispose();
        }

        private MqttClientOptions BuildOptions(bool will)
        {
            var b = new MqttClientOptionsBuilder()
                .WithTcpServer(option.server, option.port)
                .WithClientId($"{Source}.{Guid.NewGuid():N}")
                .WithProtocolVersion(MqttProtocolVersion.V500)
                .WithCleanStart(true)
                .WithTimeout(TimeSpan.FromSeconds(10));
            if (!string.IsNullOrEmpty(option.userName))
            {
                b.WithCredentials(option.userName, option.password);
            }
            if (will)
            {
                b.WithWillTopic(WillTopic).WithWillPayload(option.willMsg ?? "").WithWillRetain(true)
                    .WithWillQualityOfServiceLevel((MqttQualityOfServiceLevel)option.qos);
            }
            if (option.tls)
            {
                b.WithTlsOptions(t =>
                {
                    t.UseTls();
                    if (!option.sslVerify)
                    {
                        t.WithCertificateValidationHandler(_ => true);
                    }
                    else if (!string.IsNullOrWhiteSpace(option.ca))
                    {
                        t.WithTrustChain(new X509Certificate2Collection(X509CertificateLoader.LoadCertificateFromFile(option.ca)));
                    }
                    if (!string.IsNullOrWhiteSpace(option.cert))
                    {
                        var ext = System.IO.Path.GetExtension(option.cert).ToLowerInvariant();
                        t.WithClientCertificates(new[] { ext == ".pfx" || ext == ".p12"
                            ? X509CertificateLoader.LoadPkcs12FromFile(option.cert, null)
                            : X509Certificate2.CreateFromPemFile(option.cert) });
                    }
                });
            }
            return b.Build();
        }

        private async Task TryConnect()
        {
            ConnectionState state = reported == ConnectionState.Disconnected ? ConnectionState.Disconnected : ConnectionState.FailedToConnect;
            await connectLock.WaitAsync();
            try
            {
                if (closing || client.IsConnected)
                {
                    return;
                }
                bool will = UseWill && !lwtDropped;
                var result = await client.ConnectAsync(BuildOptions(will));
                if (result.ResultCode != MqttClientConnectResultCode.Success && will)
                {
                    //  The broker refused the connect with a Last Will: go without it.
                    var retry = await client.ConnectAsync(BuildOptions(false));
                    if (retry.ResultCode == MqttClientConnectResultCode.Success)
                    {
                        lwtDropped = true;
                        result = retry;
                    }
                }
                if (result.ResultCode == MqttClientConnectResultCode.Success)
                {
                    failedReason = null;
                    await Sync(true);
                    state = ConnectionState.Connected;
                }
                else
                {
                    failedReason = $"Connection refused: {result.ResultCode}. {result.ReasonString}".Trim();
                }
            }
            catch (Exception ex)
            {
                failedReason = ex.InnerException != null ? $"{ex.Message} {ex.InnerException.Message}" : ex.Message;
            }
            finally
            {
                connectLock.Release();
            }
            Report(state);
        }

        private async Task KeepConnected(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(5000, token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                if (!client.IsConnected)
                {
                    await TryConnect();
                }
            }
        }

        private void Report(ConnectionState state)
        {
            if (closing || reported == state)
            {
                return;
            }
            reported = state;
            try
            {
                cbConnect?.Invoke(state, server);
            }
            catch (Exception)
            {
            }
        }

        private Task OnDisconnected(MqttClientDisconnectedEventArgs e)
        {
            if (e.ClientWasConnected && !closing)
            {
                failedReason = e.Exception?.Message ?? e.ReasonString ?? e.Reason.ToString();
                Report(ConnectionState.Disconnected);
            }
            return Task.CompletedTask;
        }

        #region subscriptions
        //  Brings the broker's subscriptions in line with the wanted topics. A topic covered by a
        //  wider one ending in + or # is left out (the broker would deliver twice); seeds are always
        //  subscribed on their own so that their retained message is sent again.
        private async Task Sync(bool fresh = false)
        {
            await syncLock.WaitAsync();
            try
            {
                if (fresh)
                {
                    active.Clear();
                }
                HashSet<string> keep;
                lock (baseTopics)
                {
                    var wanted = new HashSet<string>(baseTopics.Concat(registered.Values));
                    var wide = wanted.Where(x => x.EndsWith('+') || x.EndsWith('#')).ToList();
                    keep = new HashSet<string>(wanted.Where(t => !wide.Any(w => w != t && Covers(w, t))).Concat(seeds));
                }
                var remove = active.Except(keep).ToList();
                var add = keep.Except(active).ToList();
                if (client == null || !client.IsConnected)
                {
                    return;
                }
                if (remove.Any())
                {
                    var ub = new MqttClientUnsubscribeOptionsBuilder();
                    remove.ForEach(x => ub.WithTopicFilter(x));
                    await client.UnsubscribeAsync(ub.Build());
                    active.ExceptWith(remove);
                }
                if (add.Any())
                {
                    var sb = new MqttClientSubscribeOptionsBuilder();
                    add.ForEach(x => sb.WithTopicFilter(f => f.WithTopic(x).WithQualityOfServiceLevel((MqttQualityOfServiceLevel)option.qos).WithNoLocal(!option.allowDataBounceBack)));
                    await client.SubscribeAsync(sb.Build());
                    active.UnionWith(add);
                    cbSubscribe?.Invoke(add);
                }
            }
            catch (Exception ex)
            {
                failedReason = ex.Message;
            }
            finally
            {
                syncLock.Release();
            }
        }

        //  True when topic filter a matches everything topic filter b matches.
        private static bool Covers(string a, string b)
        {
            var x = a.Split('/');
            var y = b.Split('/');
            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] == "#")
                {
                    return true;
                }
                if (i >= y.Length || y[i] == "#" || (x[i] != "+" && x[i] != y[i]))
                {
                    return false;
                }
            }
            return x.Length == y.Length;
        }

        //  Raw topics (with "://") as they are, tag names on any source and destination.
        private static string TagTopic(string tag, string dst = "+")
        {
            return tag.Contains("://") ? tag : $"{Scheme}+/{dst}/{tag}";
        }

        public void SubscribeCustomTopics(IEnumerable<string> topics)
        {
            lock (baseTopics)
            {
                baseTopics.UnionWith(topics.Where(x => !string.IsNullOrWhiteSpace(x)));
            }
            _ = Sync();
        }

        public void Register(List<string> tags, OnChangeEnum option, string role)
        {
            if (tags == null || !tags.Any())
            {
                return;
            }
            lock (cache)
            {
                cache.Add(tags, option);
            }
            lock (baseTopics)
            {
                tags.ForEach(x => registered[x] = TagTopic(x, Common.IsNoRole(role) ? "+" : role));
            }
            _ = Sync();
        }

        public void Unregister(List<string> tags)
        {
            if (tags == null || !tags.Any())
            {
                return;
            }
            lock (cache)
            {
                cache.Remove(tags);
            }
            lock (baseTopics)
            {
                tags.ForEach(x => registered.Remove(x));
            }
            _ = Sync();
        }

        public void UnregisterAll()
        {
            lock (cache)
            {
                cache.Clear();
            }
            lock (baseTopics)
            {
                registered.Clear();
            }
            _ = Sync();
        }

        public string OwnOnStatusTopic()
        {
            return $"{Scheme}{Source}/{option.projectName}/onstatus";
        }

        //  Hands this client's retained onstatus payload to the callback until EndStatusSeed.
        public void BeginStatusSeed(Action<string> onPayload)
        {
            statusSeed = onPayload;
            Seed(OwnOnStatusTopic(), true);
        }

        public void EndStatusSeed()
        {
            statusSeed = null;
            Seed(OwnOnStatusTopic(), false);
        }

        //  Hands this client's retained oninit payloads (topic, payload) to the callback until EndDataSeed.
        public void BeginDataSeed(Action<string, string> onPayload)
        {
            dataSeed = onPayload;
            Seed(DataSeedTopic, true);
        }

        public void EndDataSeed()
        {
            dataSeed = null;
            Seed(DataSeedTopic, false);
        }

        private string DataSeedTopic => $"{Scheme}{Source}/+/oninit";

        private void Seed(string topic, bool on)
        {
            lock (baseTopics)
            {
                if (on)
                {
                    seeds.Add(topic);
                }
                else
                {
                    seeds.Remove(topic);
                }
            }
            _ = Sync();
        }
        #endregion

        #region receive
        private Task OnMessage(MqttApplicationMessageReceivedEventArgs e)
        {
            try
            {
                string topic = e.ApplicationMessage.Topic;
                string payload = e.ApplicationMessage.ConvertPayloadToString() ?? "";
                var status = statusSeed;
                if (status != null && topic == OwnOnStatusTopic())
                {
                    status(payload);
                    return Task.CompletedTask;
                }
                var seed = dataSeed;
                if (seed != null && MqttTopicFilterComparer.Compare(topic, DataSeedTopic) == MqttTopicFilterCompareResult.IsMatch)
                {
                    seed(topic, payload);
                    return Task.CompletedTask;
                }

                SplitTopic(topic, out string origin, out string src, out string dst, out string name);
                if (!option.allowDataBounceBack && origin == Source && name != "onidle")
                {
                    return Task.CompletedTask;
                }
                var data = new List<TagData>();
                var td = Decode(name, payload);
                lock (cache)
                {
                    bool changed;
                    try
                    {
                        changed = cache.Set(td);
                        if (name == "onchange")
                        {
                            JsonConvert.DeserializeObject<JObject>(payload, jsonSettings).Properties().ToList().ForEach(p => cache.Set(Decode(p.Name, new JObject(p).ToString())));
                        }
                    }
                    catch (Exception)
                    {
                        changed = true;
                    }
                    if (changed)
                    {
                        data.Add(td);
                    }
                }
                if (data.Any())
                {
                    cbData?.Invoke(data, src, dst);
                }
            }
            catch (Exception ex)
            {
                failedReason = ex.Message;
            }
            return Task.CompletedTask;
        }

        //  xda.json://{src}/{dst}/{name}: src without the scheme; other schemes keep it in src
        //  (xda.csv://...); a topic without a scheme is its own source. origin: src without any scheme.
        private static void SplitTopic(string topic, out string origin, out string src, out string dst, out string name)
        {
            int i = topic.IndexOf("://", StringComparison.Ordinal);
            if (i < 0)
            {
                origin = src = name = topic;
                dst = "";
                return;
            }
            var parts = topic.Substring(i + 3).Split('/', 3);
            origin = parts[0];
            src = (topic.StartsWith(Scheme, StringComparison.Ordinal) ? "" : topic.Substring(0, i + 3)) + origin;
            dst = parts.Length > 1 ? parts[1] : "";
            name = parts[parts.Length - 1];
        }

        //  A tag payload {"name":[[ts,value]]} becomes the tag's value; anything else is passed raw.
        private static TagData Decode(string name, string payload)
        {
            if (payload.StartsWith('{'))
            {
                try
                {
                    var map = JsonConvert.DeserializeObject<Dictionary<string, List<List<JToken>>>>(payload, jsonSettings);
                    if (map != null && map.Count == 1 && map.TryGetValue(name, out var rows) && rows != null && rows.Count > 0 && rows[0].Count > 1)
                    {
                        object ts = rows[0][0] is JValue jts ? jts.Value : null;
                        return new TagData(name, ParseAPI.TryToTimestamp(ts, out DateTime t) ? t : DateTime.Now, rows[0][1] is JValue jv ? jv.Value : rows[0][1]);
                    }
                }
                catch (Exception)
                {
                }
            }
            return new TagData(name, DateTime.Now, payload);
        }

        public List<TagData> Get(List<string> tags, OnChangeEnum option, long delay)
        {
            var result = new List<TagData>();
            var sw = Stopwatch.StartNew();
            while (tags != null)
            {
                result.Clear();
                lock (cache)
                {
                    foreach (var tag in tags)
                    {
                        if (cache.Get(tag, out TagData val))
                        {
                            result.Add(val);
                        }
                    }
                }
                if (result.Count >= tags.Count || sw.ElapsedMilliseconds >= delay)
                {
                    break;
                }
                Thread.Sleep(20);
            }
            return result;
        }
        #endregion

        #region publish
        public void Set(TagData val, SetOption options)
        {
            Set(new List<TagData> { val }, options);
        }

        public void Set(List<TagData> vals, SetOption options)
        {
            if (vals == null || option == null || option.readOnly || client == null || !client.IsConnected)
            {
                return;
            }
            options ??= new SetOption();
            string dst = !string.IsNullOrWhiteSpace(options.pubToTargetedReceriver) ? options.pubToTargetedReceriver
                : !Common.IsNoRole(options.role) ? options.role : option.projectName;
            foreach (var d in vals.Where(x => x != null))
            {
                string name = string.IsNullOrEmpty(d.Topic) ? d.Name : d.Topic + "/" + d.Name;
                string topic = options.useRawTopic ? name : $"{Scheme}{(options.useMultipubTopic ? Source : option.projectName)}/{dst}/{name}";
                string payload = options.rawValueAsPayload ? Convert.ToString(d.Value, CultureInfo.InvariantCulture) ?? "" : Encode(name, d);
                Enqueue(topic, payload, options.retain);
            }
        }

        private static string Encode(string name, TagData d)
        {
            long ts = new DateTimeOffset(d.Timestamp.ToUniversalTime()).ToUnixTimeMilliseconds();
            return JsonConvert.SerializeObject(new Dictionary<string, object[][]> { { name, new[] { new object[] { ts, d.Value } } } });
        }

        private void Enqueue(string topic, string payload, bool retain)
        {
            var msg = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).WithRetainFlag(retain)
                .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)option.qos).Build();
            Interlocked.Increment(ref pending);
            if (!outbox.Writer.TryWrite(msg))
            {
                Interlocked.Decrement(ref pending);
            }
        }

        private async Task PublishLoop(CancellationToken token)
        {
            try
            {
                await foreach (var msg in outbox.Reader.ReadAllAsync(token))
                {
                    try
                    {
                        if (client.IsConnected)
                        {
                            await client.PublishAsync(msg, token);
                        }
                    }
                    catch (Exception ex) when (!token.IsCancellationRequested)
                    {
                        failedReason = ex.Message;
                    }
                    finally
                    {
                        Interlocked.Decrement(ref pending);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        //  Publishes the Last Will (onfail) message explicitly, e.g. when the licence stops the system.
        public void PublishOnfail()
        {
            if (option != null && UseWill && client != null && client.IsConnected)
            {
                Enqueue(WillTopic, option.willMsg ?? "", true);
            }
        }

        //  Drops the tags' change options and clears their retained plain tag topics.
        public void Remove(List<string> tags)
        {
            if (tags == null)
            {
                return;
            }
            lock (cache)
            {
                cache.Remove(tags);
            }
            if (option != null && !option.readOnly && client != null && client.IsConnected)
            {
                tags.ForEach(x => Enqueue($"{Scheme}{option.projectName}/{option.projectName}/{x}", "", true));
            }
        }
        #endregion
    }
}
