using System.Threading.Tasks;
using TORDEVAN;

namespace dxmanager
{
    class Program
    {
        public static async Task Main(string[] args) =>
            await Module.Start<Manager>(ManagerConfigJson.Default(), "manages the modules and hosts the MQTT broker of a TORDEVAN project.", args);
    }
}
