using System.Threading.Tasks;
using TORDEVAN;

namespace solvalor
{
    class Program
    {
        public static async Task Main(string[] args) =>
            await Module.Start<AlarmModule>(AlarmConfigJson.Default(), "raises alarm and audit events from tag conditions for TORDEVAN project.", args);
    }
}
