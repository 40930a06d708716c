using System.Threading.Tasks;
using TORDEVAN;

namespace dxhislog
{
    class Program
    {
        public static async Task Main(string[] args) =>
            await Module.Start<HistorianLog>(LoggerConfigJson.Default(), "performs data logging for TORDEVAN project.", args);
    }
}
