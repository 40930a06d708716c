using TORDEVAN;

namespace dxsecsgem
{
    /// <summary>
    /// 子系统数据定义
    /// </summary>
    public class TORDEVANSecsConfigDataCsv : BaseConfigDataCsv
    {
        /// <summary>
        /// addr
        /// </summary>
        public string address { get; set; } = null;

        /// <summary>
        /// data
        /// </summary>
        public string data { get; set; } = null;

        /// <summary>
        /// trigger
        /// </summary>
        public string trigger { get; set; } = null;
    }
}
