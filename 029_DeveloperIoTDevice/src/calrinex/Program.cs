/*
 * Entry point that awaits Module.Start with MQTTMap, the default MQTT configuration, a description
 * string and the command-line arguments.
 */
using System.Threading.Tasks;

using TORDEVAN;

namespace calrinex
{
    class Program
    {
        public static async Task Main(string[] args)
        {
            await Module.Start<MQTTMap>(MqttConfigJson.Default(), "performs read/write data from/to the calrinex device.", args);
        }
    }
}
