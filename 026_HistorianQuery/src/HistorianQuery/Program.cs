using TORDEVAN;
using System.Threading.Tasks;

namespace dxhisque
{
    class Program
    {
        public static async Task Main(string[] args)
        {
            await Module.Start<HistorianQuery>(QueryConfigJson.Default(), "answers historian queries from historian files for TORDEVAN project.", args);
        }
    }
}
