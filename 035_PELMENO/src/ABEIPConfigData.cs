/*
 * Wraps one task's data rows, given as a DriverConfigDataCsv, together with its module and task
 * ids, and offers a factory for generic base code.
 */
namespace pelmeno
{
    public class ABEIPConfigData : TORDEVAN.DriverConfigData<ABEIPConfigData>
    {
        public ABEIPConfigData() : base() { }
        public ABEIPConfigData(TORDEVAN.DriverConfigDataCsv src, string moduleId, string taskid) : base(src, moduleId, taskid) { }

        public override ABEIPConfigData Create(dynamic src, string moduleId, string taskId)
        {
            return new ABEIPConfigData(src, moduleId, taskId);
        }
    }
}
