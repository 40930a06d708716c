using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace TORDEVAN
{
    /// <summary>
    /// Manages redundancy logic for TORDEVAN servers using consistent hashing
    /// </summary>
    public class RedundancyManager
    {
        #region Private Fields

        /// <summary>
        /// The ring and _activeInstances are kept in step: every add or remove of a peer touches
        /// both under _taskAssignmentLock.
        /// </summary>
        private readonly ConsistentHasher _hasher;
        private readonly string _instanceId;
        private readonly string _uniqueGuid;
        private readonly string _configHash;
        private readonly string _moduleId;
        private readonly HashSet<string> _projects;
        private readonly string _applicationName;
        private Timer _heartbeatTimer;
        private readonly ConcurrentDictionary<string, DateTime> _activeInstances;
        private readonly object _taskAssignmentLock = new object(); // Lock for task reassignment
        private readonly ConcurrentDictionary<string, TaskAssignment> _taskAssignments; // taskId -> assignment info
        private Tags _tags;
        private Status _status;
        private bool _enabled;
        /// <summary>
        /// Defaults to a token that never cancels until Initialize supplies one.
        /// </summary>
        private CancellationToken _token;
        /// <summary>
        /// Replaced by the caller's set in Initialize and iterated directly, so the caller must not
        /// change it while a recompute runs.
        /// </summary>
        private HashSet<string> _taskIds; // List of all task IDs this instance manages

        #endregion

        #region Public Events

        /// <summary>
        /// Event fired when task assignments change due to redundancy node changes
        /// </summary>
        public event EventHandler<TaskAssignmentChangedEventArgs> OnTaskAssignmentChanged;

        /// <summary>
        /// Event fired when the list of active nodes changes
        /// </summary>
        public event Action<List<string>> OnActiveNodesChanged;

        #endregion

        #region Public Properties

        /// <summary>
        /// False until Initialize, and false again after Shutdown. While false,
        /// IsTaskAssignedToThisInstance reports every task as local.
        /// </summary>
        public bool IsEnabled => _enabled;

        /// <summary>
        /// Gets the instance ID of this TORDEVAN server instance
        /// This is a unique identifier for this instance: {processId}/{uniqueGuid}
        /// </summary>
        public string InstanceId => _instanceId;

        /// <summary>
        /// Gets the unique GUID part of this instance's identifier
        /// </summary>
        public string UniqueGuid => _uniqueGuid;

        /// <summary>
        /// Gets the config hash that identifies which configuration this instance is managing
        /// </summary>
        public string ConfigHash => _configHash;

        /// <summary>
        /// Gets the redundancy tag name in the format: $.redundancy.{configHash}
        /// </summary>
        public string RedundancyTagName => $"$.redundancy.{_configHash}";

        #endregion

        #region Constructor

        public RedundancyManager(
            byte[] configHashBytes,
            string moduleId,
            HashSet<string> projects,
            string applicationName,
            string uniqueGuid = null)
        {
            _hasher = new ConsistentHasher(100);
            // Without a supplied value, this is the first 8 of the 32 hex digits of a new GUID, so
            // identity changes on every construction.
            _uniqueGuid = string.IsNullOrWhiteSpace(uniqueGuid) ? Guid.NewGuid().ToString("N").Substring(0, 8) : uniqueGuid;
            // Must follow the _uniqueGuid assignment, because GetInstanceIdentifier reads it.
            _instanceId = GetInstanceIdentifier();
            // URL-safe Base64 so the hash fits a topic segment. For example, bytes FB FF give
            // "+/8=", which becomes "-_8=". The '=' padding is kept.
            _configHash = Convert.ToBase64String(configHashBytes).Replace("/", "_").Replace("+", "-");
            _moduleId = moduleId;
            _projects = projects;
            _applicationName = applicationName;
            _activeInstances = new ConcurrentDictionary<string, DateTime>();
            _taskAssignments = new ConcurrentDictionary<string, TaskAssignment>();
            _taskIds = new HashSet<string>();
        }

        private string GetInstanceIdentifier()
        {
            int processId = Environment.ProcessId;
            // Example: process 4312 with guid "a1b2c3d4" gives "4312/a1b2c3d4".
            return $"{processId}/{_uniqueGuid}";
        }

        #endregion

        #region Public Methods - Initialization

        /// <summary>
        /// Initialize the redundancy manager with tags, status, and cancellation token
        /// </summary>
        public void Initialize(Tags tags, Status status, System.Threading.CancellationToken token, HashSet<string> taskIds)
        {
            _tags = tags;
            _status = status;
            _token = token;
            _taskIds = taskIds;
            _enabled = true;

            // Add this instance to the hash
            _hasher.AddNode(_instanceId, _instanceId);
            _activeInstances[_instanceId] = DateTime.UtcNow;

            // Compute initial task assignments
            RecomputeTaskAssignments();

            // Publish initial state
            PublishRedundancyStatus(true);

            _status?.LogInformation($"Redundancy initialized. Instance ID: {_instanceId}, Config Hash: {_configHash}");

            LogCurrentAssignments();    
        }
        
        /// <summary>
        /// Recompute all task assignments based on current hash ring
        /// </summary>
        private void RecomputeTaskAssignments()
        {
            lock (_taskAssignmentLock)
            {
                // Existing entries are replaced, and entries for tasks no longer in _taskIds are
                // never removed.
                foreach (var taskId in _taskIds)
                {
                    string assignedInstanceId = _hasher.GetNode(taskId);
                    bool isAssignedToThis = (assignedInstanceId == _instanceId);

                    _taskAssignments[taskId] = new TaskAssignment
                    {
                        TaskId = taskId,
                        AssignedInstanceId = assignedInstanceId,
                        IsAssignedToCurrentInstance = isAssignedToThis,
                        LastUpdated = DateTime.UtcNow
                    };
                }
            }
        }

        /// <summary>
        /// Recompute task assignments and fire events for changes
        /// </summary>
        private void RecomputeTaskAssignmentsAndNotify()
        {
            lock (_taskAssignmentLock)
            {
                foreach (var taskId in _taskIds)
                {
                    string assignedInstanceId = _hasher.GetNode(taskId);
                    bool isAssignedToThis = (assignedInstanceId == _instanceId);

                    // Existing TaskAssignment objects are changed in place, so instances already
                    // handed out by GetTaskAssignment or GetAllTaskAssignments see the new owner.
                    if (_taskAssignments.TryGetValue(taskId, out var assignment))
                    {
                        string previousInstanceId = assignment.AssignedInstanceId;
                        bool wasAssignedToThis = assignment.IsAssignedToCurrentInstance;

                        // Check if assignment changed
                        if (previousInstanceId != assignedInstanceId)
                        {
                            assignment.AssignedInstanceId = assignedInstanceId;
                            assignment.IsAssignedToCurrentInstance = isAssignedToThis;
                            assignment.LastUpdated = DateTime.UtcNow;

                            // Fire event for task assignment change
                            OnTaskAssignmentChanged?.Invoke(this, new TaskAssignmentChangedEventArgs
                            {
                                TaskId = taskId,
                                PreviousInstanceId = previousInstanceId,
                                NewInstanceId = assignedInstanceId,
                                IsNowAssignedToThisInstance = isAssignedToThis,
                                WasPreviouslyAssignedToThisInstance = wasAssignedToThis
                            });

                            _status?.LogDebug($"Task '{taskId}' assignment changed: {previousInstanceId} -> {assignedInstanceId} (assigned to this: {isAssignedToThis})");
                        }
                    }
                    else
                    {
                        // New task assignment
                        _taskAssignments[taskId] = new TaskAssignment
                        {
                            TaskId = taskId,
                            AssignedInstanceId = assignedInstanceId,
                            IsAssignedToCurrentInstance = isAssignedToThis,
                            LastUpdated = DateTime.UtcNow
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Log current task assignments at debug level
        /// </summary>
        private void LogCurrentAssignments()
        {
            if (_taskAssignments.Any())
            {
                var assignmentInfo = _taskAssignments.Values
                    .Select(a => $"  Task '{a.TaskId}' -> {a.AssignedInstanceId} (this instance: {a.IsAssignedToCurrentInstance})")
                    .ToList();

                _status?.LogDebug($"Current task assignments:\n{string.Join("\n", assignmentInfo)}");
            }
        }

        #endregion

        #region Heartbeat & Status Publishing

        /// <summary>
        /// Start the heartbeat timer that periodically publishes this instance's status
        /// </summary>
        private void StartHeartbeatTimer()
        {
            // The first tick comes after 1 s and then one every 5 s, so a peer must miss about six
            // heartbeats to exceed the 30 s stale timeout.
            _heartbeatTimer = new Timer(
                HeartbeatCallback,
                null,
                TimeSpan.FromSeconds(1), // Initial delay
                TimeSpan.FromSeconds(5)); // Heartbeat interval
        }

        /// <summary>
        /// Heartbeat callback executed periodically to republish status and remove stale instances
        /// </summary>
        private void HeartbeatCallback(object state)
        {
            if (_token.IsCancellationRequested)
            {
                // The timer disposes of itself once the token is cancelled.
                _heartbeatTimer?.Dispose();
                return;
            }

            try
            {
                PublishRedundancyStatus(true);
                CleanupStaleInstances();
            }
            catch (Exception ex)
            {
                _status?.LogException(ex, "Heartbeat callback failed");
            }
        }

        /// <summary>
        /// Publish this instance's redundancy status to the onidle topic
        /// </summary>
        public void PublishRedundancyStatus(bool isActive)
        {
            if (_tags == null)
                return;

            try
            {
                // Create JSON payload with instance ID and status
                var payload = new Dictionary<string, bool> { [_instanceId] = isActive };
                var onidlePayloadJson = JsonConvert.SerializeObject(payload);

                // Publish to the onidle topic of ALL projects, not just the first one, so redundancy info is available to all
                foreach (var prj in _projects)
                {
                    var tagData = new TagData(
                        GetOnidleTopic(prj),
                        DateTime.UtcNow,
                        onidlePayloadJson);

                    // Not retained, so a peer only learns of this instance from publishes made
                    // while it is listening. The republish on join covers peers that start later.
                    _tags.Set(tagData, new SetOption
                    {
                        rawValueAsPayload = true,
                        useRawTopic = true,
                        retain = false
                    });
                }                
            }
            catch (Exception ex)
            {
                _status?.LogException(ex, "Failed to publish redundancy status");
            }
        }

        /// <summary>
        /// Get the onfail topic for this instance (used in LWT for graceful disconnection)
        /// Format: xda.json://{project}.{applicationName}.{uniqueGuid}/{project}/onfail
        /// </summary>
        public string GetOnfailTopic(string project)
        {
            // Keyed by uniqueGuid, so each instance has its own onfail topic. All instances
            // sharing moduleId and configHash publish to one onidle topic.
            return $"xda.json://{project}.{_applicationName}.{_uniqueGuid}/{project}/onfail";
        }

        /// <summary>
        /// Get the onidle topic for publishing redundancy status
        /// Format: xda.json://{project}.{applicationName}.{moduleId}/{configHash}/onidle
        /// </summary>
        public string GetOnidleTopic(string project)
        {
            return $"xda.json://{project}.{_applicationName}.{_moduleId}/{_configHash}/onidle";
        }

        /// <summary>
        /// Get the onfail source identifier for receiving disconnection events
        /// Format: {project}.{applicationName}.{uniqueGuid}
        /// </summary>
        public string GetOnfailSource(string project)
        {
            return $"{project}.{_applicationName}.{_uniqueGuid}";
        }

        #endregion

        #region Redundancy State Management

        /// <summary>
        /// Process an onidle message from another instance
        /// </summary>
        public void ProcessOnidleMessage(string payloadStr, string topicConfigHash)
        {
            if (string.IsNullOrWhiteSpace(payloadStr))
                return;

            // Check if this message is for our config hash
            if (topicConfigHash != _configHash)
            {
                _status?.LogDebug($"Ignoring onidle message with different configHash: {topicConfigHash}");
                return;
            }

            try
            {
                var payload = JsonConvert.DeserializeObject<Dictionary<string, bool>>(payloadStr);
                if (payload == null || !payload.Any())
                    return;

                bool hasChange = false;
                // Set only on joins, because a departure needs no republish for discovery.
                bool hasMembershipChange = false;

                foreach (var kvp in payload)
                {
                    var remoteInstanceId = kvp.Key;
                    var isActive = kvp.Value;

                    // Don't process our own status
                    if (remoteInstanceId == _instanceId)
                        continue;

                    lock (_taskAssignmentLock)
                    {
                        if (isActive)
                        {
                            // A peer already on the ring only has its timestamp refreshed, with no
                            // recompute.
                            if (!_hasher.ContainsNode(remoteInstanceId))
                            {
                                _hasher.AddNode(remoteInstanceId, remoteInstanceId);
                                _status?.LogInformation($"Redundancy: Instance joined - {remoteInstanceId}");
                                hasChange = true;
                                hasMembershipChange = true;
                            }
                            _activeInstances[remoteInstanceId] = DateTime.UtcNow;
                        }
                        else
                        {
                            // A departure for an unknown peer is ignored.
                            if (_hasher.ContainsNode(remoteInstanceId))
                            {
                                _hasher.RemoveNode(remoteInstanceId);
                                _activeInstances.TryRemove(remoteInstanceId, out _);
                                _status?.LogInformation($"Redundancy: Instance left - {remoteInstanceId}");
                                hasChange = true;
                            }
                        }
                    }
                }

                // A payload with several changes triggers a single recompute, which takes the lock
                // itself.
                if (hasChange)
                {
                    // Recompute task assignments and fire events for affected tasks
                    RecomputeTaskAssignmentsAndNotify();
                    
                    // Also fire the redundancy-level event for backwards compatibility
                    OnActiveNodesChanged?.Invoke(_hasher.GetActiveNodes());
                    
                    // Log new assignments
                    LogCurrentAssignments();
                }

                // Republish status if an instance joined so newly joined instances can discover us
                if (hasMembershipChange)
                {
                    PublishRedundancyStatus(true);
                }
            }
            catch (Exception ex)
            {
                // Malformed payloads are logged at debug level only, and membership stays
                // unchanged.
                _status?.LogDebug($"Failed to process onidle message: {ex.Message}");
            }
        }

        /// <summary>
        /// Process an onfail message (LWT indicating instance disconnection)
        /// </summary>
        public void ProcessOnfailMessage(TagData data, string topicSrc)
        {
            if (data?.Value == null)
                return;

            try
            {
                var payloadStr = data.Value.ToString();
                if (string.IsNullOrWhiteSpace(payloadStr))
                    return;

                // Parse the onfail payload: { $.redundancy.{hash}: [[uid, instanceId, timestamp]] }
                var onfailData = JsonConvert.DeserializeObject<Dictionary<string, List<List<object>>>>(payloadStr);
                if (onfailData == null)
                    return;

                bool hasChange = false;

                foreach (var key in onfailData.Keys.Where(k => IsRedundancyTag(k)))
                {
                    // Extract the config hash from the redundancy tag
                    var hash = key.Substring("$.redundancy.".Length);
                    if (hash != _configHash)
                        continue;

                    var entries = onfailData[key];
                    if (entries == null || !entries.Any() || entries[0].Count < 2)
                        continue;

                    var remoteInstanceId = entries[0][1]?.ToString();
                    if (string.IsNullOrWhiteSpace(remoteInstanceId) || remoteInstanceId == _instanceId)
                        continue;

                    lock (_taskAssignmentLock)
                    {
                        if (_hasher.ContainsNode(remoteInstanceId))
                        {
                            _hasher.RemoveNode(remoteInstanceId);
                            _activeInstances.TryRemove(remoteInstanceId, out _);
                            _status?.LogInformation($"Redundancy: Instance closed - {remoteInstanceId}");
                            hasChange = true;
                        }
                    }
                }

                if (hasChange)
                {
                    // Recompute task assignments and fire events for affected tasks
                    RecomputeTaskAssignmentsAndNotify();
                    
                    // Also fire the redundancy-level event for backwards compatibility
                    OnActiveNodesChanged?.Invoke(_hasher.GetActiveNodes());
                    
                    // Log new assignments
                    LogCurrentAssignments();
                }
            }
            catch (Exception ex)
            {
                _status?.LogDebug($"Failed to process onfail message: {ex.Message}");
            }
        }

        /// <summary>
        /// Check if a tag name is a redundancy tag
        /// </summary>
        public static bool IsRedundancyTag(string tagName)
        {
            return !string.IsNullOrWhiteSpace(tagName) && tagName.StartsWith("$.redundancy.");
        }

        /// <summary>
        /// Extract the config hash from a redundancy tag name
        /// </summary>
        public static string GetHashCodeFromRedundancyTag(string tagName)
        {
            if (!IsRedundancyTag(tagName))
                return null;

            return tagName.Substring("$.redundancy.".Length);
        }

        /// <summary>
        /// Remove instances that haven't sent a heartbeat in a while
        /// </summary>
        private void CleanupStaleInstances()
        {
            // At the 5 s heartbeat interval this allows about six missed heartbeats.
            var timeout = TimeSpan.FromSeconds(30);
            var now = DateTime.UtcNow;
            var staleInstances = new List<string>();

            lock (_taskAssignmentLock)
            {
                foreach (var kvp in _activeInstances)
                {
                    // This instance is exempt, because its own timestamp is set only once in
                    // Initialize.
                    if (kvp.Key != _instanceId && (now - kvp.Value) > timeout)
                    {
                        staleInstances.Add(kvp.Key);
                    }
                }

                foreach (var staleInstance in staleInstances)
                {
                    _hasher.RemoveNode(staleInstance);
                    _activeInstances.TryRemove(staleInstance, out _);
                    _status?.LogWarning($"Redundancy: Removed stale instance - {staleInstance}");
                }
            }

            // The recompute runs after the lock is released but takes the lock again itself.
            // Unlike the message paths, assignments are not logged here.
            if (staleInstances.Any())
            {
                RecomputeTaskAssignmentsAndNotify();
                OnActiveNodesChanged?.Invoke(_hasher.GetActiveNodes());
            }
        }

        #endregion

        #region Public Methods - Task Assignment Query

        /// <summary>
        /// Check if a task should be owned by this instance
        /// </summary>
        public bool IsTaskAssignedToThisInstance(string taskId)
        {
            // This lets a manager that is not yet initialized, or already shut down, run every
            // task locally.
            if (!_enabled)
                return true; // No redundancy = all tasks assigned

            // Use the cached assignment
            if (_taskAssignments.TryGetValue(taskId, out var assignment))
            {
                return assignment.IsAssignedToCurrentInstance;
            }

            // Fallback to hash ring calculation
            return _hasher.GetNode(taskId) == _instanceId;
        }

        /// <summary>
        /// Get which instance owns a task
        /// </summary>
        public string GetAssignedInstance(string taskId)
        {
            // Use the cached assignment
            if (_taskAssignments.TryGetValue(taskId, out var assignment))
            {
                return assignment.AssignedInstanceId;
            }

            // Fallback to hash ring calculation
            return _hasher.GetNode(taskId);
        }

        /// <summary>
        /// Get all task assignments
        /// </summary>
        public Dictionary<string, TaskAssignment> GetAllTaskAssignments()
        {
            // Shallow copy: the values are the same TaskAssignment objects that later recomputes
            // change.
            return new Dictionary<string, TaskAssignment>(_taskAssignments);
        }

        /// <summary>
        /// Get tasks currently assigned to this instance
        /// </summary>
        public List<string> GetTasksAssignedToThisInstance()
        {
            return _taskAssignments.Values
                .Where(a => a.IsAssignedToCurrentInstance)
                .Select(a => a.TaskId)
                .ToList();
        }

        /// <summary>
        /// Get which instance owns a specific task (returns null if not tracked)
        /// </summary>
        public TaskAssignment GetTaskAssignment(string taskId)
        {
            if (_taskAssignments.TryGetValue(taskId, out var assignment))
            {
                return assignment;
            }
            return null; // Task not tracked in redundancy manager
        }

        /// <summary>
        /// Get all active instances
        /// </summary>
        public List<string> GetActiveInstances()
        {
            return _hasher.GetActiveNodes();
        }

        /// <summary>
        /// Clean shutdown - publish that this instance is going offline
        /// </summary>
        public void Shutdown()
        {
            try
            {
                // The timer is stopped first so that it schedules no further heartbeat after the
                // offline status.
                _heartbeatTimer?.Dispose();
                PublishRedundancyStatus(false);
                // From here on, every task reports as assigned to this instance.
                _enabled = false;
            }
            catch (Exception ex)
            {
                _status?.LogDebug($"Error during redundancy shutdown: {ex.Message}");
            }
        }

        #endregion
    }
}
