using System.Threading;

namespace TORDEVAN
{
	/// <summary>Correlation id for the poll tick while a pipeline runs.</summary>
	public static class PollingContext
	{
		/// <summary>
		/// An AsyncLocal value flows into awaited continuations and tasks started from the setting
		/// context. A value set inside an async method does not flow back to its caller.
		/// </summary>
		private static readonly AsyncLocal<string> s_currentTaskId = new();
		private static readonly AsyncLocal<string> s_currentUniqueTaskId = new();

		/// <summary>Legacy task id (delay id). Use <see cref="CurrentUniqueTaskId"/> for task-scoped operations.</summary>
		public static string CurrentTaskId
		{
			get => s_currentTaskId.Value;
			set => s_currentTaskId.Value = value;
		}

		/// <summary>Task-scoped unique id (same as <c>ConfigTask.uniqueTaskId</c>, pipeline scope).</summary>
		public static string CurrentUniqueTaskId
		{
			get => s_currentUniqueTaskId.Value;
			set => s_currentUniqueTaskId.Value = value;
		}
	}
}
