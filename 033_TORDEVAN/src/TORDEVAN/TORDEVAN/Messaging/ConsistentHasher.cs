using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TORDEVAN
{
    /// <summary>
    /// Consistent hash ring used by RedundancyManager to spread task ids over the active instances.
    /// Each node is placed on the ring with a number of virtual replicas.
    /// </summary>
    public class ConsistentHasher
    {
        private readonly int replicas;
        private readonly SortedDictionary<uint, string> ring = new SortedDictionary<uint, string>();
        private readonly Dictionary<string, string> nodes = new Dictionary<string, string>();
        private readonly object gate = new object();

        public ConsistentHasher(int replicas)
        {
            this.replicas = replicas > 0 ? replicas : 1;
        }

        public void AddNode(string nodeId, string node)
        {
            lock (gate)
            {
                if (nodes.ContainsKey(nodeId)) return;
                nodes[nodeId] = node;
                for (int i = 0; i < replicas; i++)
                    ring[Hash(nodeId + "#" + i)] = nodeId;
            }
        }

        public void RemoveNode(string nodeId)
        {
            lock (gate)
            {
                if (!nodes.Remove(nodeId)) return;
                for (int i = 0; i < replicas; i++)
                    ring.Remove(Hash(nodeId + "#" + i));
            }
        }

        public bool ContainsNode(string nodeId)
        {
            lock (gate) { return nodes.ContainsKey(nodeId); }
        }

        public string GetNode(string key)
        {
            lock (gate)
            {
                if (ring.Count == 0) return null;
                var hash = Hash(key ?? "");
                foreach (var entry in ring)
                {
                    if (entry.Key >= hash) return nodes[entry.Value];
                }
                return nodes[ring.First().Value];
            }
        }

        public List<string> GetActiveNodes()
        {
            lock (gate) { return nodes.Keys.OrderBy(x => x, StringComparer.Ordinal).ToList(); }
        }

        private static uint Hash(string key)
        {
            var bytes = MD5.HashData(Encoding.UTF8.GetBytes(key));
            return BitConverter.ToUInt32(bytes, 0);
        }
    }

    public class TaskAssignment
    {
        public string TaskId { get; set; }
        public string AssignedInstanceId { get; set; }
        public bool IsAssignedToCurrentInstance { get; set; }
        public DateTime LastUpdated { get; set; }
    }

    public class TaskAssignmentChangedEventArgs : EventArgs
    {
        public string TaskId { get; set; }
        public string PreviousInstanceId { get; set; }
        public string NewInstanceId { get; set; }
        public bool IsNowAssignedToThisInstance { get; set; }
        public bool WasPreviouslyAssignedToThisInstance { get; set; }
    }
}
