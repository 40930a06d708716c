using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using System.Collections.Concurrent;

namespace TORDEVAN
{
    /// <summary>
    /// Manages redundancy for multiple TORDEVAN instances using consistent hashing.
    /// Uses configHash for grouping and consistent hashing for task distribution.
    /// </summary>
    public class RedundancyManager
    {
        private readonly ConsistentHasher _hasher;
        private readonly string _instanceId;
        private readonly string _uniqueGuid;
        private readonly string _configHash;
        private readonly string _moduleId;
        private readonly HashSet<string> _projects;
        private readonly string _applicationName;

        private System.Threading.Timer? _heartbeatTimer;
        private readonly ConcurrentDictionary<string, DateTime> _instanceLastSeen;

        // Task assignment tracking
        private readonly ConcurrentDictionary<string, TaskAssignment> _taskAssignments;
        private Tags _tags;
        private Status _status;
        private bool _isEnabled = false;
        private CancellationToken _cancellationToken;
        private HashSet<string> _taskIds = new HashSet<string>();

        // Event for consumers to react when active nodes change
        public event Action<List<string>>? OnActiveNodesChanged;

        // Task assignment change event
        public event EventHandler<TaskAssignmentChangedEventArgs>? OnTaskAssignmentChanged;

        public bool IsEnabled => _isEnabled;
        public string InstanceId => _instanceId;
        public string UniqueGuid => _uniqueGuid;
        public string ConfigHash => _configHash;
        public string RedundancyTagName => $"$.redundancy.{_configHash}";

        private readonly object _syncLock = new object();

        public RedundancyManager(byte[] configHashBytes, string moduleId, HashSet<string> projects, string applicationName, string? uniqueGuid = null)
        {
            _hasher = new ConsistentHasher(100);
            // Without a provided value, a fresh 8-hex-character GUID is drawn on every run.
            _uniqueGuid = string.IsNullOrWhiteSpace(uniqueGuid)
                ? Guid.NewGuid().ToString("N").Substring(0, 8)  // Short 8-char GUID
                : uniqueGuid;  // Use provided GUID (e.g., "primary", "backup")
            // Must run after _uniqueGuid is assigned, because the instance id reads it.
            _instanceId = GenerateInstanceId();
            // '=' padding is kept. A 32-byte hash becomes 44 characters ending in one '='.
            _configHash = Convert.ToBase64String(configHashBytes).Replace("/", "_").Replace("+", "-"); // URL-safe base64
            _moduleId = moduleId;
            _projects = projects;
            _applicationName = applicationName;
            _instanceLastSeen = new ConcurrentDictionary<string, DateTime>();
            _taskAssignments = new ConcurrentDictionary<string, TaskAssignment>();
            _taskIds = new HashSet<string>();
        }

        private string GenerateInstanceId()
        {
            // For restart awareness, use a combination of process ID and the unique GUID
            var processId = Environment.ProcessId;
            // Example: process 4242 with guid "primary" gives "4242/primary". A restart gets a new
            // id; the old one leaves peers only through an offline message, onfail, or the 30 s
            // stale timeout.
            return $"{processId}/{_uniqueGuid}";
        }

        /// <summary>
        /// Initializes the redundancy manager, registers this instance and publishes its status.
        /// </summary>
        public void Initialize(Tags tags, Status status, CancellationToken token, HashSet<string> taskIds)
        {
            // Until this runs, _tags is null, so PublishRedundancyStatus does nothing and
            // IsTaskAssignedToThisInstance claims every task. The caller's taskIds set is kept,
            // not copied.
            _tags = tags;
            _status = status;
            _cancellationToken = token;
            _taskIds = taskIds;
            _isEnabled = true;

            // This instance joins the ring before assignments are computed, so tasks have an owner
            // even with no peers known yet.
            _hasher.AddNode(_instanceId, _instanceId);
            _instanceLastSeen[_instanceId] = DateTime.UtcNow;
            // Initialize task assignments
            InitializeTaskAssignments();

            // Announces right away instead of waiting the 1 s until the first heartbeat.
            PublishRedundancyStatus(isActive: true);
            _status?.LogInformation($"Redundancy initialized. Instance ID: {_instanceId}, Config Hash: {_configHash}");
            LogTaskAssignments();
        }

        /// <summary>
        /// Initializes task assignments for all known tasks
        /// </summary>
        private void InitializeTaskAssignments()
        {
            lock (_syncLock)
            {
                foreach (var taskId in _taskIds)
                {
                    var assignedInstance = _hasher.GetNode(taskId);
                    var isAssigned = assignedInstance == _instanceId;

                    _taskAssignments[taskId] = new TaskAssignment
                    {
                        TaskId = taskId,
                        AssignedInstanceId = assignedInstance,
                        IsAssignedToCurrentInstance = isAssigned,
                        LastUpdated = DateTime.UtcNow
                    };
                }
            }
        }

        /// <summary>
        /// Recalculates task assignments after topology change
        /// </summary>
        private void RecalculateTaskAssignments()
        {
            // The event fires only when a task's owner id changes. Tasks missing from the cache
            // are added without an event. Handlers run while _syncLock is held, so a slow handler
            // stalls onidle, onfail and heartbeat processing.
            lock (_syncLock)
            {
                foreach (var taskId in _taskIds)
                {
                    var newAssignedInstance = _hasher.GetNode(taskId);
                    var newIsAssigned = newAssignedInstance == _instanceId;

                    if (_taskAssignments.TryGetValue(taskId, out var oldAssignment))
                    {
                        var previousInstance = oldAssignment.AssignedInstanceId;
                        var wasAssigned = oldAssignment.IsAssignedToCurrentInstance;

                        // Check if assignment changed
                        if (previousInstance != newAssignedInstance)
                        {
                            oldAssignment.AssignedInstanceId = newAssignedInstance;
                            oldAssignment.IsAssignedToCurrentInstance = newIsAssigned;
                            oldAssignment.LastUpdated = DateTime.UtcNow;

                            // Fire event for task assignment change
                            OnTaskAssignmentChanged?.Invoke(this, new TaskAssignmentChangedEventArgs
                            {
                                TaskId = taskId,
                                PreviousInstanceId = previousInstance,
                                NewInstanceId = newAssignedInstance,
                                IsNowAssignedToThisInstance = newIsAssigned,
                                WasPreviouslyAssignedToThisInstance = wasAssigned
                            });

                            _status?.LogDebug($"Task '{taskId}' assignment changed: {previousInstance} -> {newAssignedInstance} (assigned to this: {newIsAssigned})");
                        }
                    }
                    else
                    {
                        _taskAssignments[taskId] = new TaskAssignment
                        {
                            TaskId = taskId,
                            AssignedInstanceId = newAssignedInstance,
                            IsAssignedToCurrentInstance = newIsAssigned,
                            LastUpdated = DateTime.UtcNow
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Logs current task assignments for debugging
        /// </summary>
        private void LogTaskAssignments()
        {
            if (_taskAssignments.Any())
            {
                var assignments = _taskAssignments.Values
                    .Select(a => $"  Task '{a.TaskId}' -> {a.AssignedInstanceId} (this instance: {a.IsAssignedToCurrentInstance})")
                    .ToList();
                _status?.LogDebug($"Current task assignments:\n{string.Join("\n", assignments)}");
            }
        }

        public void StartHeartbeat()
        {
            // First beat after 1 s, then every 5 s. Peers use a 30 s stale timeout, so an instance
            // is dropped after about six missed beats.
            _heartbeatTimer = new System.Threading.Timer(
                _ => HeartbeatCallback(),
                null,
                TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(5));
        }

        private void HeartbeatCallback()
        {
            // The timer disposes itself on cancellation. No offline status is sent here; only
            // Shutdown publishes false.
            if (_cancellationToken.IsCancellationRequested)
            {
                _heartbeatTimer?.Dispose();
                return;
            }

            try
            {
                // Publish "onidle" - indicates this instance is running
                PublishRedundancyStatus(isActive: true);
                CleanupStaleInstances();
            }
            catch (Exception ex)
            {
                _status?.LogException(ex, "Heartbeat callback failed");
            }
        }

        /// <summary>
        /// Publishes redundancy status on the onidle topic (JSON object).
        /// </summary>
        public void PublishRedundancyStatus(bool isActive)
        {
            if (_tags == null) return;

            try
            {
                // Create JSON object: {"instanceId": true} or {"instanceId": false}
                var statusObj = new Dictionary<string, bool> { { _instanceId, isActive } };
                string jsonPayload = JsonConvert.SerializeObject(statusObj);

                // One publish per project, never retained. A node that joins later learns of peers
                // only from later beats or from the reply sent when it joins.
                foreach (var project in _projects)
                {
                    var topic = GetOnidleTopic(project);
                    var tag = new TagData(
                        topic,
                        DateTime.UtcNow,
                        jsonPayload
                    );
                    // Publish the raw value as payload and use raw topic to bypass project prefix
                    _tags.Set(tag, new SetOption() { rawValueAsPayload = true, useRawTopic = true, retain = false });
                }
            }
            catch (Exception ex)
            {
                _status?.LogException(ex, "Failed to publish redundancy status");
            }
        }

        /// <summary>
        /// Gets the onfail topic for a project
        /// </summary>
        public string GetOnfailTopic(string project)
        {
            return $"xda.json://{project}.{_applicationName}.{_uniqueGuid}/{project}/onfail";
        }

        /// <summary>
        /// Gets the onidle topic for a project
        /// </summary>
        public string GetOnidleTopic(string project)
        {
            // Built only from module id and config hash, so every instance with the same
            // configuration shares this topic.
            return $"xda.json://{project}.{_applicationName}.{_moduleId}/{_configHash}/onidle";
        }

        /// <summary>
        /// Gets the onfail source identifier
        /// </summary>
        public string GetOnfailSource(string project)
        {
            // Format: <project>.<applicationName>.<uniqueGuid>
            return $"{project}.{_applicationName}.{_uniqueGuid}";
        }

        /// <summary>
        /// Processes the onidle message (JSON object format)
        /// </summary>
        public void ProcessOnidleMessage(string payloadStr, string topicConfigHash)
        {
            if (string.IsNullOrWhiteSpace(payloadStr))
                return; // ignore empty payload;

            // Instances running a different configuration never enter this ring.
            if (topicConfigHash != _configHash)
            {
                _status?.LogDebug($"Ignoring onidle message with different configHash: {topicConfigHash}");
                return; // ignore messages from different configuration
            }

            try
            {
                // Expect payload like: {"<instanceId>": <bool>}
                var statusObj = JsonConvert.DeserializeObject<Dictionary<string, bool>>(payloadStr);
                if (statusObj == null || !statusObj.Any())
                    return;

                bool needsTaskRecalculation = false;
                bool needsStatusPublish = false;

                foreach (var kvp in statusObj)
                {
                    var instanceId = kvp.Key;
                    var isActive = kvp.Value;

                    // Skip our own status messages
                    if (instanceId == _instanceId)
                        continue;

                    lock (_syncLock)
                    {
                        if (isActive)
                        {
                            // A node already known only has its last-seen time refreshed; this is
                            // what stops replies from looping. When A joins, B replies, A sees B
                            // as new and replies once, and B sees A as known and stops.
                            if (!_hasher.ContainsNode(instanceId))
                            {
                                _hasher.AddNode(instanceId, instanceId);
                                _status?.LogInformation($"Redundancy: Instance joined - {instanceId}");
                                needsTaskRecalculation = true;
                                needsStatusPublish = true;   //publish when a new node joins
                            }
                            _instanceLastSeen[instanceId] = DateTime.UtcNow;
                        }
                        else
                        {
                            // An inactive report for a node not in the ring is ignored.
                            if (_hasher.ContainsNode(instanceId))
                            {
                                _hasher.RemoveNode(instanceId);
                                _instanceLastSeen.TryRemove(instanceId, out _);
                                _status?.LogInformation($"Redundancy: Instance left - {instanceId}");
                                needsTaskRecalculation = true;
                            }
                        }
                    }
                }

                // Recalculation runs once per message, even when several instances changed in it.
                if (needsTaskRecalculation)
                {
                    RecalculateTaskAssignments();
                    OnActiveNodesChanged?.Invoke(_hasher.GetActiveNodes());
                    LogTaskAssignments();
                }

                // If a new node joined while we're active, respond with our status so the new node knows about us
                if (needsStatusPublish)
                {
                    PublishRedundancyStatus(isActive: true);
                }
            }
            catch (Exception ex)
            {
                // Malformed payloads are logged only at debug level.
                _status?.LogDebug($"Failed to process onidle message: {ex.Message}");
            }
        }

        /// <summary>
        /// Processes the onfail JSON payload
        /// </summary>
        public void ProcessOnfailMessage(TagData data, string topicSrc)
        {
            if (data?.Value == null) return;

            try
            {
                string payloadStr = data.Value.ToString();
                if (string.IsNullOrWhiteSpace(payloadStr))
                    return;

                // Parse as Dictionary<string, List<List<object>>>
                var payload = JsonConvert.DeserializeObject<Dictionary<string, List<List<object>>>>(payloadStr);
                if (payload == null)
                    return;

                bool needsTaskRecalculation = false;

                // Expected shape: {"$.redundancy.<hash>":[[x, "<instanceId>", ...], ...]}. Only
                // the first inner list's second element is read. Keys without the prefix are
                // skipped.
                foreach (var key in payload.Keys.Where(k => k.StartsWith("$.redundancy.")))
                {
                    // Extract config hash from redundancy tag
                    var hashCode = key.Substring("$.redundancy.".Length);

                    // Only consider if it matches our config hash
                    if (hashCode == _configHash)
                    {
                        var closedParams = payload[key];
                        if (closedParams != null && closedParams.Any())
                        {
                            var firstParam = closedParams[0];
                            if (firstParam.Count >= 2)
                            {
                                // Second element is the source
                                var source = firstParam[1]?.ToString();
                                if (!string.IsNullOrWhiteSpace(source))
                                {
                                    // Remove this instance from our hash ring
                                    lock (_syncLock)
                                    {
                                        var instanceId = source; // Assuming source contains the full instance ID
                                        if (instanceId != _instanceId)
                                        {
                                            if (_hasher.ContainsNode(instanceId))
                                            {
                                                _hasher.RemoveNode(instanceId);
                                                _instanceLastSeen.TryRemove(instanceId, out _);
                                                _status?.LogInformation($"Redundancy: Instance closed - {instanceId}");
                                                needsTaskRecalculation = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (needsTaskRecalculation)
                {
                    RecalculateTaskAssignments();
                    OnActiveNodesChanged?.Invoke(_hasher.GetActiveNodes());
                    LogTaskAssignments();
                }
            }
            catch (Exception ex)
            {
                // Log at debug level since failures could be for other redundancy tags
                _status?.LogDebug($"Failed to process onfail message: {ex.Message}");
            }
        }
        /// <summary>
        /// Checks if a tag name is a redundancy tag
        /// </summary>
        public static bool IsRedundancyTag(string tagName)
        {
            // The prefix matches RedundancyTagName. A null or blank name is not a redundancy tag.
            return !string.IsNullOrWhiteSpace(tagName) && tagName.StartsWith("$.redundancy.");
        }

        /// <summary>
        /// Extracts config hash from a redundancy tag name
        /// </summary>
        public static string? GetHashCodeFromRedundancyTag(string tagName)
        {
            if (!IsRedundancyTag(tagName))
                return null;

            // Example: "$.redundancy.abc" gives "abc".
            return tagName.Substring("$.redundancy.".Length);
        }

        private void CleanupStaleInstances()
        {
            // Six heartbeat intervals of 5 s. This instance is never removed by its own sweep.
            var staleTimeout = TimeSpan.FromSeconds(30);
            var now = DateTime.UtcNow;
            var staleInstances = new List<string>();

            lock (_syncLock)
            {
                foreach (var kvp in _instanceLastSeen)
                {
                    if (kvp.Key != _instanceId && (now - kvp.Value) > staleTimeout)
                    {
                        staleInstances.Add(kvp.Key);
                    }
                }

                // Ids are collected first and removed afterwards, all under the same lock used by
                // message processing.
                foreach (var instanceId in staleInstances)
                {
                    _hasher.RemoveNode(instanceId);
                    _instanceLastSeen.TryRemove(instanceId, out _);
                    _status?.LogWarning($"Redundancy: Removed stale instance - {instanceId}");
                }
            }

            if (staleInstances.Any())
            {
                RecalculateTaskAssignments();
                OnActiveNodesChanged?.Invoke(_hasher.GetActiveNodes());
            }
        }

        /// <summary>
        /// Checks if a task is assigned to this instance
        /// </summary>
        public bool IsTaskAssignedToThisInstance(string taskId)
        {
            // Disabled covers both before Initialize and after Shutdown; in either state this
            // instance handles every task.
            if (!_isEnabled)
                return true; // If redundancy disabled, process everything

            // Check cached assignment first
            if (_taskAssignments.TryGetValue(taskId, out var assignment))
            {
                return assignment.IsAssignedToCurrentInstance;
            }

            // Fall back to hasher if not cached
            var assignedInstance = _hasher.GetNode(taskId);
            return assignedInstance == _instanceId;
        }

        /// <summary>
        /// Gets the instance ID assigned to handle a specific task
        /// </summary>
        public string? GetAssignedInstance(string taskId)
        {
            // Unlike IsTaskAssignedToThisInstance, this consults the ring even when redundancy is
            // disabled.
            if (_taskAssignments.TryGetValue(taskId, out var assignment))
            {
                return assignment.AssignedInstanceId;
            }

            return _hasher.GetNode(taskId);
        }

        /// <summary>
        /// Gets the current task assignment details
        /// </summary>
        public TaskAssignment? GetTaskAssignment(string taskId)
        {
            return _taskAssignments.TryGetValue(taskId, out var assignment) ? assignment : null;
        }

        /// <summary>
        /// Gets all current task assignments
        /// </summary>
        public Dictionary<string, TaskAssignment> GetAllTaskAssignments()
        {
            // The dictionary is copied; the assignment values inside it are the same objects.
            return new Dictionary<string, TaskAssignment>(_taskAssignments);
        }

        /// <summary>
        /// Gets tasks assigned to this instance
        /// </summary>
        public List<string> GetTasksAssignedToThisInstance()
        {
            return _taskAssignments.Values
                .Where(a => a.IsAssignedToCurrentInstance)
                .Select(a => a.TaskId)
                .ToList();
        }

        /// <summary>
        /// Gets the list of currently active instances in the hash ring
        /// </summary>
        public List<string> GetActiveInstances()
        {
            return _hasher.GetActiveNodes();
        }

        /// <summary>
        /// Shuts down the redundancy manager and sends final offline status.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                // The timer is stopped before the offline message so later scheduled beats do not
                // re-announce this instance as active.
                _heartbeatTimer?.Dispose();
                PublishRedundancyStatus(isActive: false);
                _isEnabled = false;
            }
            catch (Exception ex)
            {
                _status?.LogDebug($"Error during redundancy shutdown: {ex.Message}");
            }
        }
    }
}
