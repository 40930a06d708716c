/*
 * Driver-specific config data for one task; Create passes an untyped source through dynamic
 * dispatch to the matching constructor, with taskId used as the device id.
 */
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

namespace dxopcuasvr
{
    public class OpcUaConfigData : TORDEVAN.DriverConfigData<OpcUaConfigData>
    {
        public OpcUaConfigData()
        {
        }
        public OpcUaConfigData(TORDEVAN.DriverConfigDataCsv src, string moduleId, string deviceId) : base(src, moduleId, deviceId)
        {
        }

        public override OpcUaConfigData Create(object src, string moduleId, string taskId)
        {
            return new OpcUaConfigData((dynamic)src, moduleId, taskId);
        }
    }
}
