/*
 * Starts the web module through the generic module runner, passing default web configuration, a
 * description and the command-line arguments.
 */
using System.Threading.Tasks;
using TORDEVAN;

namespace dxmanager
{
  class Program
  {
    public static async Task Main(string[] args)
    {
      await Module.Start<dxweb.WEB_Module>(dxweb.WebConfigJson.Default(), 
        "launches web server for TORDEVAN project.", args);
    }
  }
}
