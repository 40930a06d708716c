/*
 * Sets up the command-line entry point for the REST client driver. Main passes the module type, a
 * default configuration, a one-line description and the raw arguments to the generic Module.Start,
 * which runs everything from there. RestApiCliConfigJson is the JSON-side configuration. Its
 * Default factory builds a starter setup with one enabled REST task whose data comes from a CSV
 * file.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORDEVAN;

namespace dxrestapicli
{
    class Program
    {
        public static async Task Main(string[] args)
        {
            // Main awaits Start, so the process runs until the module finishes. A fresh default
            // config object is built on each launch.
            await Module.Start<REST_API_CLI_Module>(RestApiCliConfigJson.Default(), "performs read/write data from/to the rest API.", args);
        }
    }

    public class RestApiCliConfigJson : DriverConfigJson<RestApiCliConfigTaskJson>
    {
        public RestApiCliConfigJson()
        {
            update = new List<string>(new string[]{"1000"});
        }

        /// <summary>
        /// The 'new' keyword hides the base Default, so callers that name this type get a
        /// RestApiCliConfigJson with id, meta, update and exactly one task. That task's data entry
        /// maps the $csv key to a CSV file name.
        /// </summary>
        public static new RestApiCliConfigJson Default()
        {
            var d = new RestApiCliConfigJson();

            d.id = "dx";
            d.meta = new BaseConfigMeta();
            d.meta.name = "dxrestapicli";
            d.update = new List<string>(new string[]{"1000"});
            d.task = new List<RestApiCliConfigTaskJson>();

            d.task.Add(new RestApiCliConfigTaskJson
            {
                enable = true,
                id = "restapi",
                url = "https://petstore.swagger.io/",
                path = "v2/swagger.json",
                authType = "",
                authURL = "",
                tokenURL = "",
                authID = "",
                authPassword = "",
                method = "get",
                body = "",
                header = new List<dynamic>(),
                contentType = "",
                reqAccept = "",
                trigger = 1000,
                data = new List<Dictionary<string, dynamic>>()
                    {
                        new Dictionary<string, dynamic>()
                        {
                            { "$csv", "dxrestapicli.csv" },
                        },
                    },
            });

            return d;
        }
    } // RestApiCliConfigJson
}
