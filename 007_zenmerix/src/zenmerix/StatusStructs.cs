using System.Text.Json.Serialization;

namespace TORDEVAN
{
	public struct StatusCode
	{
		public byte Code;
		public string Msg;
	}

	public enum DeviceStatus
	{
		Unknown,
		Connected,
		Initializing,
		Disconnecting,
		Disconnected,
		ReadError,
		WriteError,
		Normal,
		Offline
	}

	/// <summary>
	/// Each value is a distinct bit, so values can be combined. Error, ERROR and TASK_WARNING share
	/// numbers with Failed and Warning, so ToString on those values may return either name.
	/// </summary>
	public enum StatusType
	{
		/// <summary>
		/// The status represents a successful operation.
		/// </summary>
		Success = 1,

		/// <summary>
		/// The status represents a failed operation.
		/// </summary>
		Failed = 1 << 1,

		/// <summary>
		/// The status represents an informational message.
		/// </summary>
		Info = 1 << 2,

		/// <summary>
		/// The status represents a warning message.
		/// </summary>
		Warning = 1 << 3,

		/// <summary>
		/// The status represents a debug message.
		/// </summary>
		Debug = 1 << 4,

		/// <summary>
		/// The status represents a detailed message.
		/// </summary>
		Detailed = 1 << 5,

		/// <summary>
		/// The status represents an alarm message.
		/// </summary>
		Alarm = 1 << 6,

		/// <summary>
		/// The status represents an exception message.
		/// </summary>
		Exception = 1 << 7,

		/// <summary>
		/// The status represents a migration message.
		/// </summary>
		Migration = 1 << 8,

		Error = Failed,
		ERROR = Failed,
		TASK_WARNING = Warning,
	}
}
