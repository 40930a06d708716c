using TORDEVAN;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Intrinsics;
using System.Runtime.Serialization.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace TORDEVAN
{
	/// <summary>
	/// FailedToConnect is 0, which is also the default of an unset field, and Error is its alias.
	/// None is -3, not 0.
	/// </summary>
	public enum ConnectionState
	{
		Connected = 1,
		Disconnected = -1,
		Connecting = -2,
		FailedToConnect = 0,
		None = -3,
		Error = FailedToConnect,
	}

	/// <summary>
	/// Stop is 0, so an unset Command field reads as Stop, not Idle.
	/// </summary>
	public enum Command { Idle = -1, Stop = 0, Restart = 1, Exit = 2 }

	public enum LicenseType
	{
		UNKNOWN = 0,
		DEMO = 1,
		UNREGISTERED = 2,
		REGISTERED = 3,
	}

	public enum OperatingMode
	{
		Console = 0,
		Service = 1,
		InstallService = 2,
		UninstallService = 3,
		InstallStartService = 4,
		/// <summary>
		/// standalone equals Console (0), so parsing either name gives the same value.
		/// </summary>
		standalone = Console,
	}

	public enum ServiceCredential
	{
		LocalSystem = 0,
		LocalService = 1,
		NetworkService = 2,
		User = 3,
	}

	/// <summary>
	/// Value and Timestamp are bits. Both, OnChange, ONCHANGE and TagEvent all equal 3, All equals
	/// 7, and PassThrough, SubscribeToPublishForcedPeriodical and TAG_OUT all equal Any (4).
	/// Aliases cannot be told apart at runtime.
	/// </summary>
	public enum OnChangeEnum
	{
		None = 0,
		Value = 1,
		Timestamp = 2,
		Any = 4,
		AutoOnInit = 8,
		Both = Value | Timestamp,
		OnChange = Value | Timestamp,
		ONCHANGE = OnChange,
		TagEvent = Value | Timestamp,
		All = Value | Timestamp | Any,
		PassThrough = Any,
		DoNothing = None,
		PreserveOldValueIfTheSame = Value,
		SubscribeToPublishForcedPeriodical = Any,
		TAG_OUT = Any,
	}

	/// <summary>
	/// There is no zero member, so default(CompareEnum) matches no named value.
	/// </summary>
	public enum CompareEnum
	{
		Value = 1,
		Timestamp = 2,
		Percent = 3
	}

	#region generics

	public delegate void OnConnect(ConnectionState state, string server);
	public delegate void OnChange(List<TagData> data, string topicSrc, string topicDst);
	public delegate void OnSubscribed(IEnumerable<string> topics);

	#endregion
	#region classes
	public struct TagDef
	{
		public string name;
		public object @default;
	}

	public interface TagConnector
	{
		Task<bool> Connect(ConnectorOption option, OnChange cbData, OnConnect cbConnect, OnSubscribed cbSubscribe = null);
		Task Disconnect();

		/// <summary>
		/// Register tags with e.g. PubSubServer
		/// </summary>
		/// <param name="tags">name of PubSubServer tags. </param>
		/// <param name="option">enum Compare.. option</param>
		void Register(List<string> tags, OnChangeEnum option, string role);
		/// <summary>
		/// Remove tags from subscription with e.g. sever
		/// </summary>
		/// <param name="tags">machine names of tags in server</param>
		void Unregister(List<string> tags);
		/// <summary>
		/// Removes all tags
		/// </summary>
		void UnregisterAll();

		/// <summary>
		/// Write values on PubSubServer
		/// </summary>
		/// <param name="vals">machine name and value</param>
		void Set(List<TagData> vals, SetOption options);
		/// <summary>
		/// Get values with a callback
		/// </summary>
		/// <param name="tags">machine names of the tags</param>
		/// <returns>List of TagData with values</returns>
		List<TagData> Get(List<string> tags, OnChangeEnum option, long delay);

		/// <summary>
		/// Remove tags
		/// </summary>
		/// <param name="tags"></param>
		void Remove(List<string> tags);
	}

	#endregion
}
