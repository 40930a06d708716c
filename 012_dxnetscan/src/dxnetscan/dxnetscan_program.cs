/*
 * Starts the host module with the NetScan driver and the default configuration.
 */
namespace dxnetscan {
  using System;
  using System.Threading.Tasks;
  using TORDEVAN;

  class Program {
    static async Task Main(string[] args) => await Module.Start<NetScan>(
      NetscanConfigJson.Default(),
      "performs network scanning and host discovery.",
      args);
  }
}
