using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace TORDEVAN {
	public class Tags {

		/// <summary>
		/// Null until Connect and again after Disconnect; keys are lowercased url:port, so Item
		/// lowercases its argument before the lookup.
		/// </summary>
		private Dictionary<string, Tag> tags;

		/// <summary>
		/// Keyed by url:port as built in StartConnection, without lowercasing; every write to it is
		/// made under connectionLock.
		/// </summary>
		private Dictionary<string, bool> IsConnected = new Dictionary<string, bool>();
		private bool MosquittoConnected = false;
		private bool ManagerConnected = false;
		/// <summary>
		/// Set when a server goes from not connected to connected; ReintializeCheck reads and
		/// clears it.
		/// </summary>
		private bool PreviouslyDisconnected = false;
		private int DEFAULT_MOSQUITTO_PORT = 1883;
		private int DEFAULT_MANAGER_PORT = 3881;
		/// <summary>
		/// A server listed here has its failure logged even while another server is connected, and
		/// any entry here stops the localhost fallback in OnStatus.
		/// </summary>
		public HashSet<string> PromptConnection {get; set;} = new HashSet<string>();
		/// <summary>
		/// Servers whose failure was already logged; an entry is removed on a successful connect so
		/// the next failure logs again.
		/// </summary>
		private HashSet<string> FailLogged = new HashSet<string>();
		/// <summary>
		/// Servers whose dropped Last Will was already reported; it is never cleared, so the notice
		/// prints once per server for this instance.
		/// </summary>
		private HashSet<string> LwtLogged = new HashSet<string>();
		private readonly object connectionLock = new object();
		// registrations made before a server connects are handed on to it once it is up
		private readonly List<(List<string> tags, OnChangeEnum option)> registered = new();

		public Tags() {}

		public bool AnyConnected => IsConnected.Values.Any(x => x);
		public bool DefaultAdded {get; set;}
		public HashSet<string> customTopicsToSubscribe { get; set; }
		public bool customTopicsOnly { get; set; }
		public Action processOnConnect { get; set; }

		public Tag Item(string server) {
			if (string.IsNullOrWhiteSpace(server))
				return null;

			if (this.tags != null && this.tags.TryGetValue(server.ToLower(), out var value))
				return value;

			return null;
		}

		public bool Connect(ConnectorOptionEx option, Status status, OnChange cbData, CancellationToken token) {
			if (this.tags != null)
				throw new InvalidOperationException("Server already connected. Disconnect before reconnect.");
			if (option == null)
				throw new ArgumentNullException("Option is required.");
			if (option.servers == null || !option.servers.Any())
				throw new ArgumentNullException("option.servers", "Server setting is required.");
			if (string.IsNullOrWhiteSpace(option.configFile))
				throw new ArgumentNullException("option.configFile", "Config file path is required.");

			this.tags = new Dictionary<string, Tag>();
			// Each (re)connect is a fresh Connect session — clear the per-session
			// license failure one-shots so a fresh rejection prints afresh instead
			// of being suppressed forever by the previous session's one-shot flags.
			Tag.ResetLicenseSession();

			// StartConnection returns at its first await, so Connect returns true before any
			// server is connected, and the results arrive later through OnStatus.
			option.servers.ForEach(async x => {
				try {
					var dest = $"server {x.url}:{x.port} project {x.project}";
					try {
						this.StartConnection(x, option, status, cbData, OnStatus);
					}
					catch (Exception ex) {
						status.LogException(ex, $"Failed to connect to {dest}:\n{ex.Message}");
					}
				}
				catch (Exception ex) {
					status.LogException(ex);
				}
			});

			// Each Tag calls this with its url:port key; calls are ignored once the token is
			// cancelled.
			void OnStatus(ConnectionState state, string server) {
				if (!token.IsCancellationRequested) {
					var project = Item(server).ProjectName;
					var dest = $"server {server} project {project}";
					Common.ReadServerSetting(server, out var url, out var port, 3881);
					lock (connectionLock) {
						if (state != ConnectionState.None && state == ConnectionState.Connected) {
							if (server.Equals($"127.0.0.1:{DEFAULT_MOSQUITTO_PORT}")) {
								if (!MosquittoConnected) {
									PreviouslyDisconnected = true;
								}
								MosquittoConnected = true;
							}
							else if (server.Equals($"127.0.0.1:{DEFAULT_MANAGER_PORT}")) {
								if (!ManagerConnected) {
									PreviouslyDisconnected = true;
								}
								ManagerConnected = true;
							}
							else {
								// For any other server, a false flag here means it was
								// disconnected before; StartConnection adds the key as false
								// before the Tag connects.
								if (!IsConnected[server]) {
									PreviouslyDisconnected = true;
								}
							}
							IsConnected[server] = true;
							FailLogged.Remove(server);
							status.LogSuccess($"Connected to {dest}.");
							if (Item(server).connector.lwtDropped && !LwtLogged.Contains(server)) {
								status.LogInformation($"Last Will not accepted by {dest} — connected without it (LWT dropped).");
								LwtLogged.Add(server);
							}
							// Runs on every Connected report, reconnects included, while
							// connectionLock is still held.
							processOnConnect();
						}
						else {
							IsConnected[server] = false;
							if (url.Equals("127.0.0.1")) {
								if (port.Equals(DEFAULT_MOSQUITTO_PORT)) {
									MosquittoConnected = false;
								}
								else if (port.Equals(DEFAULT_MANAGER_PORT)) {
									ManagerConnected = false;
								}
							}
							// there are some situation we need retry without log error.
							var prompt = PromptConnection.Contains(server);
							var anyConnected = IsConnected.Values.Any(connection => connection);
							if (prompt || !anyConnected) {
								if (!FailLogged.Contains(server)) {
									status.LogError($"Failed to connect to {dest}. {Item(server).connector.failedReason}");
									FailLogged.Add(server);
								}
							}
							// start local host connection if manager connection fails and no other connection exists
							if (!IsConnected.Values.Any(connection => connection) && !DefaultAdded && !PromptConnection.Any()) {
								DefaultAdded = true;
								if (!IsConnected.ContainsKey($"127.0.0.1:{DEFAULT_MOSQUITTO_PORT}")) {
									StartConnection(new BaseConfigServer{url = "127.0.0.1", port=DEFAULT_MOSQUITTO_PORT}, option, status, cbData, OnStatus);
								}
								if (!IsConnected.ContainsKey($"127.0.0.1:{DEFAULT_MANAGER_PORT}")) {
									StartConnection(new BaseConfigServer{url = "127.0.0.1", port=DEFAULT_MANAGER_PORT}, option, status, cbData, OnStatus);
								}
							}
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Because the method is async void, callers cannot observe its exceptions, so they are
		/// caught and logged here.
		/// </summary>
		private async void StartConnection(BaseConfigServer server, ConnectorOptionEx option, Status status, OnChange cbData, OnConnect cbConnect) {
			try {
				var dest = $"server {server.url}:{server.port} project {server.project}";
				ConnectorOption tagOption = new(server, option.configFile) {
					application = option.application,
					allowDataBounceBack = option.allowDataBounceBack,
					debugLog = option.debugLog,
					willMsg = option.willMsg,
					willTopic = option.willTopic,
					customTopics = customTopicsToSubscribe,
					customTopicsOnly = customTopicsOnly,
					uniqueId = option.uniqueId,
					configHash = option.configHash,
					redundancyGuid = option.redundancyGuid,
					fallbackAccount = option.fallbackAccount,
					licenseFree = option.licenseFree,
				};
				var success = false;
				var status_connected = false;
				status?.LogTrace($"Connecting to {dest}...");
				var connected = new Tag();
				// The entry goes in before Connect is awaited so OnStatus can find this Tag
				// through Item and IsConnected; a second server with the same url:port makes Add
				// throw, and the catch below logs that.
				lock (connectionLock) {
					tags.Add($"{(tagOption.server)}:{tagOption.port}".ToLower(), connected);
					IsConnected.Add($"{tagOption.server}:{tagOption.port}", false);
				}
				connected.status = status;
				var tag_connected = await connected.Connect(tagOption, cbData, cbConnect);
				// Replays every registration recorded so far, whether the Tag connected or not.
				lock (registered) registered.ForEach(r => connected.Register(r.tags, r.option));
				if (tag_connected) {
					status_connected = status.Connect(connected.connector);
				}
				// Success needs both the tag connection and the status manager; if only the tag
				// side succeeded it is disconnected below, but its entries stay in tags and
				// IsConnected.
				success = tag_connected & status_connected;
				if (!tag_connected) {
					status.LogWarning("Failed to connect to tag manager.");
				}
				if (!status_connected) {
					status.LogWarning("Failed to connect to status manager.");
				}
				if (!success) {
					status.LogError($"Failed to connect to {dest}.");
					if (tag_connected) {
						await connected.Disconnect();
						connected = null;
					}
				}
			}
			catch (Exception ex) {
				status.LogException(ex);
			}
		}

		public void Disconnect() {
			var list = tags?.ToList();
			int index = 0;
			// Disconnects servers one at a time over a snapshot; Wait blocks the caller and
			// rethrows a failed disconnect, which ends the loop before tags is cleared.
			while (list != null && index < list.Count) {
				var task = list[index].Value.Disconnect();
				task.Wait();
				if (task.IsCompleted) {
					++index;
				}
			}
			tags = null;
			lock (connectionLock) IsConnected.Clear();
		}

		/// <summary>
		/// Returns true at most once per transition because reading clears the flag, so several
		/// reconnects before one check give a single true.
		/// </summary>
		public bool ReintializeCheck() {
			if (PreviouslyDisconnected) {
				PreviouslyDisconnected = false;
				return true;
			}
			return false;
		}

		public void Register(string tag, OnChangeEnum option) {
			Register(new List<string> { tag }, option);
		}

		public void Register(List<string> tag, OnChangeEnum option) {
			// Stores a copy of the list, so later changes by the caller do not alter it, and
			// StartConnection replays it on Tags that connect later.
			lock (registered) registered.Add((tag.ToList(), option));
			tags?.ToList().ForEach(x => x.Value.Register(tag, option));
		}

		public void Unregister(List<string> tag) {
			tags?.ToList().ForEach(x => x.Value.Unregister(tag));
		}

		public void UnregisterAll() {
			lock (registered) registered.Clear();
			tags?.ToList().ForEach(x => x.Value.UnregisterAll());
		}

		public TagData Get(string tag, OnChangeEnum option = OnChangeEnum.TagEvent, long delay = 0) {
			TagData res = null;
			// Returns the first non-null result, asking servers in dictionary enumeration order.
			if (tags != null && tags.Any()) {
				foreach (var t  in tags) {
					res = t.Value.Get(tag, option, delay);
					if (res != null) {
						break;
					}
				}
			}
			return res;
		}

		public List<TagData> Get(List<string> tagnames, OnChangeEnum option = OnChangeEnum.TagEvent, long delay = 0) {
			var res = new List<TagData>();
			if (tags != null && tags.Any()) {
				foreach (var t  in tags) {
					// Example: asking for a, b and c when the first server returns a and b sends
					// only c to the second server; the loop stops once nothing remains.
					var added = res.Select(i => i.Name); // check remaining tag. if remain, get otherwise break
					var remain = tagnames.Except(added);
					if (!remain.Any()) {
						break;
					}
					var ret = t.Value.Get(remain.ToList(), option, delay);
					if (ret.Any()) {
						res.AddRange(ret);
					}
				}
			}
			return res;
		}

		public void Set(TagData val, SetOption options = null) {
			// The write goes to every connected Tag, not only to one that holds the tag.
			tags?.ToList().ForEach(x => x.Value.Set(val, options));
		}

		public void Set(List<TagData> vals, SetOption options = null) {
			tags?.ToList().ForEach(x => x.Value.Set(vals, options));
		}

	}

}
