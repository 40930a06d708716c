/*
 * Carries each point's DNP3 address from a CSV row into the runtime data point; Read compares this
 * address, ignoring case, with ReadHandler keys such as "AI3".
 */
using TORDEVAN;

namespace dxdnp3
{
    public class DNP3ConfigDataCsv : DriverConfigDataCsv
    {
        public string? address { get; set; }
    }


    public class DNP3ConfigData : DriverConfigData<DNP3ConfigData>
    {
        public string? address { get; set; }

        public DNP3ConfigData()
        {
        }

        public DNP3ConfigData(DNP3ConfigDataCsv? src, string moduleId, string taskid) : base(src, moduleId, taskid)
        {
            if (src != null)
            {
                address = src.address;
            }
        }

        public override DNP3ConfigData Create(dynamic src, string moduleId, string taskid) => new DNP3ConfigData(src, moduleId, taskid);
    }
}
