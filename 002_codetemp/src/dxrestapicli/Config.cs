/*
 * Defines the JSON-facing and runtime configuration types for the REST client driver. Deserialized
 * JSON objects (RestApiCliConfigJson, RestApiCliConfigTaskJson, RestApiCliConfigDataCsv) become
 * runtime objects through constructors that take the JSON object, hand it to the generic base and
 * then copy the REST-specific fields. At the config and task levels, the base also receives a
 * shared list of status messages by ref. Each runtime type overrides a Create method that just
 * forwards to that constructor. At the config level, a default task is added when the JSON has no
 * task list at all.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORDEVAN;

namespace dxrestapicli
{
    // Task JSON

    public class RestApiCliConfigTaskJson : DriverConfigTaskJson
    {
        /// <summary>
        /// With NullValueHandling.Ignore, a null url in the JSON is skipped on reading, so the
        /// constructor default survives. A null url is also left out when writing.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string url;
        public string path { get; set; }
        public string authType { get; set; }
        public string authURL { get; set; }
        public string tokenURL { get; set; }
        public string authID { get; set; }
        public string authPassword { get; set; }
        public string method { get; set; }
        public string body { get; set; }
        public List<object> header { get; set; }
        public string contentType { get; set; }
        public string reqAccept { get; set; }
        public string accessToken { get; set; }



        /// <summary>
        /// Every string field starts as a non-null value and header as an empty list, so a JSON
        /// object missing these keys still yields usable values after deserialization.
        /// </summary>
        public RestApiCliConfigTaskJson() : base()
        {
            this.id = "restapi"; // default id (optional)
            this.url = "https://petstore.swagger.io/";
            this.path = "v2/swagger.json";
            this.authType = "";
            this.authURL = "";
            this.tokenURL = "";
            this.authID = "";
            this.authPassword = "";
            this.method = "get";
            this.body = "";
            this.header = new List<dynamic>();
            this.contentType = "";
            this.reqAccept = "";
        }
    } // RestApiCliConfigTaskJson

    // DataCsv

    public class RestApiCliConfigDataCsv : BaseConfigDataCsv
    {
        public string type { get; set; }


        public RestApiCliConfigDataCsv() : base()
        {
        }
    } // RestApiCliConfigDataCsv

    // Data

    public class RestApiCliConfigData : BaseConfigData<RestApiCliConfigData>
    {
        public string type { get; set; }


        public RestApiCliConfigData() : base()
        {
        }

        /// <summary>
        /// A null src is still passed to the base constructor. Only the type copy is guarded, which
        /// leaves type null in that case.
        /// </summary>
        public RestApiCliConfigData(RestApiCliConfigDataCsv src) : base(src)
        {
            if (src != null)
            {
                this.type = src.type;
            }
        }

        /// <summary>
        /// Because src is dynamic, the constructor overload is chosen at run time from the object's
        /// actual type; a RestApiCliConfigDataCsv selects the copying constructor. moduleId and
        /// taskId are not used here.
        /// </summary>
        public override RestApiCliConfigData Create(dynamic src, string moduleId, string taskId)
        {
            return new RestApiCliConfigData(src);
        }
    } // RestApiCliConfigData

    // Task

    public class RestApiCliConfigTask : DriverConfigTask<RestApiCliConfigTask, RestApiCliConfigData, RestApiCliConfigDataCsv>
    {
        public string path { get; set; }
        public string authType { get; set; }
        public string authURL { get; set; }
        public string tokenURL { get; set; }
        public string authID { get; set; }
        public string authPassword { get; set; }
        public string method { get; set; }
        public string body { get; set; }
        public List<object> header { get; set; }
        public string contentType { get; set; }
        public string reqAccept { get; set; }
        public string accessToken { get; set; }
        public bool cron { get; set; }
        public bool triggerbytag { get; set; }
        /// <summary>
        /// The setter is internal, so code outside this assembly can read trigger but not replace
        /// it.
        /// </summary>
        public dynamic trigger { get; internal set; }



        public RestApiCliConfigTask() : base()
        {
        }

        /// <summary>
        /// The base constructor runs first with the same src, path, module id and message list, and
        /// then the REST fields are copied one by one. header is assigned by reference, so the task
        /// and its JSON source share one list. cron and triggerbytag are not set here and keep
        /// their defaults.
        /// </summary>
        public RestApiCliConfigTask(RestApiCliConfigTaskJson src, string configPath, string moduleId, ref List<StatusMessage> msg) : base(src, configPath, moduleId, ref msg)
        {
            if (src != null)
            {
                this.url = src.url;
                this.path = src.path;
                this.authType = src.authType;
                this.authURL = src.authURL;
                this.tokenURL = src.tokenURL;
                this.authID = src.authID;
                this.authPassword = src.authPassword;
                this.method = src.method;
                this.body = src.body;
                this.header = src.header;
                this.contentType = src.contentType;
                this.reqAccept = src.reqAccept;
                this.accessToken = src.accessToken;
                this.trigger = src.trigger;
            }
        }

        /// <summary>
        /// Forwards to the copying constructor, passing msg by ref so that messages added during
        /// construction reach the caller's list.
        /// </summary>
        public override RestApiCliConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<StatusMessage> msg)
        {
            return new RestApiCliConfigTask(src, srcPath, moduleId, ref msg);
        }
    } // RestApiCliConfigTask

    // Config

    public class RestApiCliConfig : DriverConfig<RestApiCliConfig, RestApiCliConfigTask, RestApiCliConfigTaskJson>
    {
        public RestApiCliConfig() : base()
        {
        }

        public RestApiCliConfig(RestApiCliConfigJson src, string srcPath, ref List<StatusMessage> msg) : base(src, srcPath, ref msg)
        {
            if (src != null)
            {
                // Only a null task list gets the default. An empty list is kept as it is, which
                // leaves the config with no tasks. The default task goes through the same copying
                // constructor as tasks read from JSON, and it receives this.id as its module id.
                if (src.task == null)
                {
                    // Important: it's necessary to handle defaults here too!
                    this.task.Add(new RestApiCliConfigTask(new RestApiCliConfigTaskJson()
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
                        method = "",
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
                    }, srcPath, this.id, ref msg)); // Important: "this.id" - so that the task has a reference to the module
                }
            }
        }

        public override RestApiCliConfig Create(dynamic src, string srcPath, ref List<StatusMessage> msg)
        {
            return new RestApiCliConfig(src, srcPath, ref msg);
        }
    } // RestApiCliConfig

    // Config Device Item
    class RESTCliConfigDeviceItem
    {
        /// <summary>
        /// Both properties start as null; the class holds nothing but a name and a type.
        /// </summary>
        public string name { get; set; } = null;
        public string type { get; set; } = null;

        public RESTCliConfigDeviceItem() {}
    } // RESTCliConfigDeviceItem
}
