// Client settings of one OPC UA client task: connection, the configured tag rows and their node ids (index-aligned).
using TORDEVAN;
using UnifiedAutomation.UaBase;

namespace dxopcuacli.Configuration
{
    public interface IClientConfiguration
    {
        ConnectionSettings Connection { get; }
        List<OpcUaConfigData> tagsConfig { get; }
        List<NodeId> ReadVariableIds { get; }
        NamespaceTable CurrentNamespaceTable { get; set; }
    }

    public class ConnectionSettings
    {
        public string DiscoveryUrl { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class Settings : IClientConfiguration
    {
        public ConnectionSettings Connection { get; set; }
        public List<OpcUaConfigData> tagsConfig { get; } = new List<OpcUaConfigData>();
        public List<NodeId> ReadVariableIds { get; } = new List<NodeId>();
        public NamespaceTable CurrentNamespaceTable { get; set; }

        /// <summary>
        /// The task's rows (those named in monitored when given, else at most maxPoll rows when it is set) with their node ids.
        /// </summary>
        public static IClientConfiguration LoadConfig(OpcUaConfigTask task, Status status, NamespaceTable namespaces, List<string> monitored)
        {
            var settings = new Settings
            {
                Connection = new ConnectionSettings { DiscoveryUrl = task.url, UserName = task.username, Password = task.password },
                CurrentNamespaceTable = namespaces
            };
            var rows = monitored != null ? task.dataVal.Where(x => monitored.Contains(x.name)) : task.maxPoll > 0 ? task.dataVal.Take(task.maxPoll) : task.dataVal;
            foreach (var row in rows)
            {
                try
                {
                    settings.ReadVariableIds.Add(NodeId.Parse(row.address));
                    settings.tagsConfig.Add(row);
                }
                catch (Exception e)
                {
                    status.LogWarning("Tag {0}: invalid node id '{1}' ({2}).", row.name, row.address, e.Message);
                }
            }
            return settings;
        }
    }
}
