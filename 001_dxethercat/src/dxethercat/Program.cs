global using TORDEVAN;
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using System.Threading;
global using System.Threading.Tasks;
global using System.Text;
using Microsoft.Extensions.Logging;

namespace dxethercat;

#region 程序启动
internal class Program
{
    public static async Task Main(string[] args) =>
        /// 启动DAQ(EtherCAT)
        /// 同时支持JSON和CSV文件定义配置
         await Module.Start<EtherCAT>(EtherCATConfigJson.Default(), "performs read/write data using EtherCAT protocol.", args);
}
#endregion
