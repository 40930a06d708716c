using System.Threading.Tasks;
using TORDEVAN;

namespace dxhis2sql
{
    class Program
    {
        public static async Task Main(string[] args) =>
            await Module.Start<TORDEVANHis2sql>(TORDEVANHis2sqlConfigJson.Default(), "copies historian log files into SQL tables or merged CSV files.", args);
    }
}
