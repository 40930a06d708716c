using System.Threading.Tasks;
using TORDEVAN;

namespace dxpresql
{
    class Program
    {
        public static async Task Main(string[] args) =>
            await Module.Start<PreSQL>(PreSQLConfigJson.Default(), "runs SQL queries per trigger or tag and stores the rows in tags.", args);
    }
}
