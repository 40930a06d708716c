/*
 * Entry point: awaits Module.Start with the HistorianAggregator type, the default aggregation
 * configuration, a description and the command-line arguments.
 */
using TORDEVAN;
using System;
using System.Threading.Tasks;

namespace dxhisagg
{
    class Program
    {
        public static async Task Main(string[] args)
        {
            await TORDEVAN.Module.Start<HistorianAggregator>(AggregationConfigJson.Default(), "performs data aggregation for TORDEVAN project.", args);
        }
    }
}
