/*
 * Binds the generic driver task to the DNP3 data point and CSV row types; both constructors and
 * the Create factory leave all parsing to the base class.
 */
using System.Collections.Generic;
using TORDEVAN;

namespace dxdnp3
{
    public class DNP3ConfigTask : DriverConfigTask<DNP3ConfigTask, DNP3ConfigData, DNP3ConfigDataCsv>
    {
        public DNP3ConfigTask()
        {
        }

        public DNP3ConfigTask(DNP3ConfigTaskJson? src, string configPath, string moduleId, ref List<StatusMessage> msg) : base(
            src, configPath, moduleId, ref msg)
        {
        }

        public override DNP3ConfigTask Create(dynamic src, string srcPath, string moduleId,
            ref List<StatusMessage> msg) => new DNP3ConfigTask(src, srcPath, moduleId, ref msg);
    }
}
