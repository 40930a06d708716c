using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Licensing;

namespace TORDEVAN
{
	/// <summary>
	/// Service-level data flow watchdog.
	/// Monitors whether data flow is active by tracking timestamps of incoming data.
	/// Triggers a full service restart when no data has arrived for the configured timeout.
	///
	/// - NotifyConnectionState: tracks connection state, suppresses data-flow checks during disconnection
	/// - LogFile: logs to daily log files in the module's log folder
	///
	/// A restart is only triggered when no task is receiving data and either a task that
	/// received data has stalled, or every checked task has been down longer than the timeout.
	/// Tasks failing the redundancy filter are excluded.
	/// At most MaxRestartAttempts restarts are triggered until data flow recovers.
	/// </summary>
	public class DataWatchdog
	{
		private const int MaxRestartAttempts = 3;
		private const int MinCheckIntervalMs = 10000;
		private const int MaxCheckIntervalMs = 60000;
		/// <summary>
		/// Keyed by taskId. Registering an existing id replaces its state, which resets
		/// HasReceivedData and LastDataTime.
		/// </summary>
		private readonly ConcurrentDictionary<string, TaskState> _delays = new();
		private Timer _timer;
		private int _restartCount;
		private readonly int _timeoutMs;
		private readonly Status _status;
		private readonly string _logFolder;
		private readonly string _moduleName;
		private readonly object _logLock = new();
		private readonly Action _triggerRestart;
		/// <summary>
		/// When null, every registered task takes part in the check.
		/// </summary>
		private Func<string, bool> _isTaskInDataTask;
		private bool _restartInProgress;
		private bool _isStopped;

		/// <summary>
		/// A timeoutMs of zero or less disables the watchdog in Start. Log files go to a subfolder
		/// of logFolder named after the module.
		/// </summary>
		public DataWatchdog(int timeoutMs, Status status, string logFolder, string moduleName, Action triggerRestart)
		{
			_timeoutMs = timeoutMs;
			_status = status;
			_logFolder = Path.Combine(logFolder, moduleName);
			_moduleName = moduleName;
			_triggerRestart = triggerRestart;
		}

		public void RegisterTask(string taskId, string url, string uniqueTaskId = null)
		{
			_delays[taskId] = new TaskState
			{
				TaskId = taskId,
				UniqueTaskId = uniqueTaskId ?? taskId,
				Url = url ?? "",
				LastDataTime = DateTime.UtcNow,
				HasReceivedData = false,
				IsConnectionDown = false,
				DownSince = null
			};
		}

		/// <summary>
		/// Set a callback to determine if a task should be included in the stall check.
		/// Only tasks where the callback returns true will be considered.
		/// If not set, all tasks are checked.
		/// </summary>
		public void SetRedundancyCheck(Func<string, bool> isTaskAssigned)
		{
			_isTaskInDataTask = isTaskAssigned;
		}

		public void Start()
		{
			if (_timeoutMs <= 0)
			{
				_status.LogInformation("Data watchdog disabled");
				return;
			}

			_isStopped = false;
			// The check interval is one twelfth of the timeout, clamped to 10–60 s. For example, a
			// 300000 ms timeout gives 25000 ms, 60000 gives 5000 and is raised to 10000, and
			// 1200000 gives 100000 and is lowered to 60000.
			var checkInterval = Math.Clamp(_timeoutMs / 12, MinCheckIntervalMs, MaxCheckIntervalMs);
			_status.LogInformation($"Data watchdog started (timeout: {_timeoutMs / 1000}s, check interval: {checkInterval / 1000}s)");
			// The first check runs one interval after Start. Callbacks run on the thread pool.
			_timer = new Timer(CheckDataFlow, null,
				checkInterval,
				checkInterval);
		}

		/// <summary>
		/// Updates the timestamp of the given task when new data arrives,
		/// or of all tasks when the task is unknown.
		/// </summary>
		public void NotifyDataReceived(string taskId)
		{
			var now = DateTime.UtcNow;
			// A null or unregistered task id counts as data for every registered task.
			if (taskId != null && _delays.TryGetValue(taskId, out var state))
			{
				UpdateTaskDataState(state, now);
			}
			else
			{
				foreach (var t in _delays.Values)
				{
					UpdateTaskDataState(t, now);
				}
			}
		}

		private void UpdateTaskDataState(TaskState state, DateTime now)
		{
			if (!state.HasReceivedData)
			{
				// First data received for this task - mark it as active
				state.HasReceivedData = true;
			}
			state.LastDataTime = now;
		}

		/// <summary>
		/// Called when a task's connection state changes.
		/// While a connection is down, the task is not checked for stalled data;
		/// it only counts once it has been down longer than the timeout.
		/// State changes are written to the log file for tasks that have received data.
		/// </summary>
		public void NotifyConnectionState(string taskId, bool connected)
		{
			// Ids that were never registered are ignored.
			if (!_delays.TryGetValue(taskId, out var state))
			{
				return;
			}

			if (connected)
			{
				if (state.IsConnectionDown)
				{
					state.IsConnectionDown = false;
					// If DownSince is missing, the logged down time is 0 min.
					var downDurationMin = state.DownSince.HasValue ? (DateTime.UtcNow - state.DownSince.Value).TotalMinutes : 0;
					state.DownSince = null;

					// Only log connection-up events for tasks that have provided data.
					// The data timer will be updated when actual data arrives via NotifyDataReceived
					if (state.HasReceivedData)
					{
						var connMsg = $"[{taskId}] Connection UP (url: {state.Url}, was down for {downDurationMin:F1} min)";
						LogFile(connMsg);
					}
				}
			}
			else
			{
				if (!state.IsConnectionDown)
				{
					state.IsConnectionDown = true;
					state.DownSince = DateTime.UtcNow;
					// Only log connection-down events for tasks that have provided data
					if (state.HasReceivedData)
					{
						var connMsg = $"[{taskId}] Connection DOWN (url: {state.Url})";
						LogFile(connMsg);
					}
				}
			}
		}

		/// <summary>
		/// Removes all registered tasks and clears the restart-in-progress state.
		/// </summary>
		public void Reset()
		{
			_delays.Clear();
			_restartInProgress = false;
		}

		public void Stop()
		{
			_isStopped = true;
			if (_timer != null)
			{
				_timer.Dispose();
				_timer = null;
				_status.LogInformation("Data watchdog stopped");
			}
		}

		private void CheckDataFlow(object state)
		{
			// _restartInProgress is set when a restart is triggered and is cleared only by Reset.
			// Until then, every check returns here.
			if (_isStopped || _restartInProgress || !_delays.Any())
			{
				return;
			}

			try
			{
				var now = DateTime.UtcNow;

				int stalled = 0;      // stalled: received data, connection OK, but age > timeout
				int connDown = 0;     // connection currently DOWN for longer than the timeout
				int fresh = 0;        // received data recently
				int skipped = 0;      // never received data
				var stalledTasks = new List<TaskState>(); // stalled tasks for detailed logging

				foreach (var t in _delays.Values)
				{
					// Tasks failing the filter are excluded from stall check
					var isAssigned = _isTaskInDataTask == null || _isTaskInDataTask(t.UniqueTaskId);
					if (!isAssigned)
					{
						continue;
					}

					// Connection is currently DOWN: counted only once it has been down longer than the timeout
					if (t.IsConnectionDown)
					{
						// A task that is down but still within the timeout falls into no bucket,
						// so it neither blocks nor causes a restart.
						if (t.DownSince.HasValue)
						{
							var downDuration = (now - t.DownSince.Value).TotalMilliseconds;
							if (downDuration > _timeoutMs)
							{
								connDown++;
							}
						}
						continue;
					}

					if (!t.HasReceivedData)
					{
						skipped++;
						continue;
					}

					// The comparison is strict: a task whose age equals the timeout still counts
					// as fresh.
					var age = now - t.LastDataTime;
					if (age.TotalMilliseconds > _timeoutMs)
					{
						stalled++;
						stalledTasks.Add(t); // track for detailed logging
					}
					else
					{
						fresh++;
					}
				}

				// Log every stalled task for detailed diagnostics
				foreach (var t in stalledTasks)
				{
					var age = now - t.LastDataTime;
					var msg = $"[{t.TaskId}] No new data for {age.TotalMinutes:F1} min. Last data: {t.LastDataTime:yyyy-MM-dd HH:mm:ss} UTC (url: {t.Url})";
					LogFile(msg);
				}

				// If we were in a restart cycle, data flow has recovered once a connected task has fresh data
				if (fresh > 0 && _restartCount > 0)
				{
					_restartCount = 0;
					_status.LogInformation("Data watchdog: Data flow recovered after restart");
					LogFile("Data flow recovered after restart");
				}

				var filteredTotal = stalled + connDown + fresh + skipped;
				// Skipped tasks block the connection-down-only path but not the stalled path. For
				// example, 2 stalled, 1 skipped and 0 fresh leads to a restart, while 0 stalled, 2
				// down and 1 skipped does not.
				var onlyConnDown = connDown > 0 && stalled == 0 && fresh == 0 && skipped == 0;

				// Restart only when no task received data recently and either a task stalled
				// or every checked task has been down longer than the timeout.
				if (!(stalled > 0 || onlyConnDown) || fresh > 0)
				{
					return;
				}

				// Once the limit is reached, this error is logged on every check until a fresh
				// task resets the count.
				if (_restartCount >= MaxRestartAttempts)
				{
					var reasonStr = onlyConnDown ? "all tasks connection down" : "all connected tasks stalled";
					_status.LogError($"Data watchdog: Reached maximum restart attempts ({MaxRestartAttempts}). Suppressing further restarts. Manual intervention required. ({reasonStr})");
					LogFile($"Max restart attempts reached ({MaxRestartAttempts}). Manual intervention required. ({reasonStr})");
					return;
				}

				// The count is raised before the callback. If _triggerRestart throws, the catch
				// below logs it and _restartInProgress stays true.
				_restartCount++;
				_restartInProgress = true;

				var reason = onlyConnDown ? "all tasks connection down" : $"all connected tasks stalled (stalled: {stalled}, connDown: {connDown})";
				_status.LogWarning($"Data watchdog: Triggering automatic restart (attempt {_restartCount}/{MaxRestartAttempts}) - {reason}");
				LogFile($"Triggering restart (attempt {_restartCount}/{MaxRestartAttempts}) - {reason}");
				_triggerRestart();
			}
			catch (Exception ex)
			{
				_status.LogException(ex, "Data watchdog check failed");
			}
		}

		/// <summary>
		/// Writes a timestamped log entry to the module's daily log file.
		/// Format: UTC yyyy-MM-dd HH:mm:ss.fff {message}
		/// </summary>
		private void LogFile(string message)
		{
			try
			{
				lock (_logLock)
				{
					Directory.CreateDirectory(_logFolder);
					var now = DateTime.UtcNow;
					var logFile = Path.Combine(_logFolder, $"{now:yyyyMMdd}.log");
					var line = $"UTC {now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}";
					File.AppendAllText(logFile, line);
				}
			}
			catch
			{
				// Don't let log file errors break the watchdog
			}
		}
	}
}
