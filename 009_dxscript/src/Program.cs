using System.Threading.Tasks;
using TORDEVAN;

namespace dxscript {
    class Program {
        public static async Task Main(string[] args) =>
            await Module.Start<TORDEVANScript>(TORDEVANScriptConfigJson.Default(), "runs JavaScript on triggers and tags of a TORDEVAN project.", args);
    }
}
