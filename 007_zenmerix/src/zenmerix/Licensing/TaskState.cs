using System;

namespace Licensing
{
	/// <summary>
	/// DataWatchdog keeps one instance per registered task id. Registering the same id again swaps
	/// in a new instance rather than resetting this one.
	/// </summary>
	internal class TaskState
	{
		public string TaskId;
		public string UniqueTaskId;
		public string Url;
		public DateTime LastDataTime;          // Time of last received data (from NotifyDataReceived)
		public bool HasReceivedData;           // True once any data has been received
		public bool IsConnectionDown;          // True if connection is currently known to be down
		public DateTime? DownSince;            // When the connection went down (null if currently up)
	}
}
