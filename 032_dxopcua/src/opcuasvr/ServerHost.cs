// OPC UA server of one task: starts the TagNodeManager that exposes the task's CSV nodes, checks user logons
// against the task's username/password and writes tag values into the nodes.
using TORDEVAN;
using UnifiedAutomation.UaBase;
using UnifiedAutomation.UaServer;
using dxopcuasvr;
using StatusCode = UnifiedAutomation.UaBase.StatusCode;

namespace Annotations
{
    class ServerHost : ServerManager
    {
        private readonly OpcUaConfigTask task;
        private readonly Tags tags;
        private readonly Status status;
        private TagNodeManager nodeManager;

        public ServerHost(OpcUaConfigTask task, Tags tags, Status status)
        {
            this.task = task;
            this.tags = tags;
            this.status = status;
        }

        protected override void OnRootNodeManagerStarted(RootNodeManager rootNodeManager)
        {
            nodeManager = new TagNodeManager(this, task, tags, status);
            nodeManager.Startup();
        }

        protected override bool ImpersonateUser(string userName, string password)
        {
            return userName == task.username && password == task.password;
        }

        public IList<StatusCode> SetNodeValues(IList<WriteValue> values)
        {
            return nodeManager.WriteTagValues(values);
        }
    }
}
