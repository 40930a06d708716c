/*
 * Defines the JSON shape of a configuration document for Newtonsoft.Json: a root with an id,
 * optional servers and meta, and a list of tasks whose rows are kept as dictionaries. Constructors
 * set defaults that remain whenever the JSON omits a field. JsonProperty settings fix the relative
 * order of written properties and drop null optional fields. Driver and historian variants add
 * update lists, watchdog, url and trigger.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

namespace TORDEVAN {
    public class BaseConfigMeta {
        public string name { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string id { get; set; }
    }

    public class BaseConfigServerJson : System.IEquatable<BaseConfigServerJson> {
        public string url { get; set; }
        public string project { get; set; }
        /// <summary>
        /// Null credentials and certificate paths are left out of the written JSON instead of
        /// appearing as null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string username { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string password { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string cert { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ca { get; set; }
        /// <summary>
        /// Include makes sslVerify, tls, priority and lwt appear in the output even at their
        /// default values.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        [DefaultValue(false)]
        public bool sslVerify { get; set; }
        public int qos { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public bool tls { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        [DefaultValue(0)]
        public int priority { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        [DefaultValue(true)]
        public bool lwt { get; set; } = true;

        public BaseConfigServerJson () {
            project = "DEM0";
            qos = 1;
        }

        /// <summary>
        /// Compares only url, project, username, password and qos, so entries that differ just in
        /// certificates, TLS, priority, lwt or sslVerify count as equal.
        /// </summary>
        public bool Equals (BaseConfigServerJson other) {
            var a = this.url == null ? other.url == null : this.url.Equals (other.url);
            var b = this.project == null ? other.project == null : this.project.Equals (other.project);
            var c = this.username == null ? other.username == null : this.username.Equals (other.username);
            var d = this.password == null ? other.password == null : this.password.Equals (other.password);
            var e = this.qos.Equals (other.qos);

            return a && b && c && d && e;
        }
    }

    public class BaseConfigJson<DXTask> where DXTask : BaseConfigTaskJson {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, Order = -3)]
        public List<BaseConfigServerJson> servers { get; set; }
        /// <summary>
        /// Lower Order values are written first, so id comes before servers and meta, and the task
        /// list comes after them.
        /// </summary>
        [JsonProperty(Order = -4)]
        public string id { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, Order = -2)]
        public BaseConfigMeta meta { get; set; }
        [JsonProperty(Order = 1)]
        public List<DXTask> task { get; set; }

        public BaseConfigJson () {
            id = "0";
            task = new List<DXTask> ();
        }

        /// <summary>
        /// It is neither public nor marked for JSON, so the chosen name is not serialized and must
        /// be set again after loading.
        /// </summary>
        protected string defaultFilename { get; set; }

        public void SetDefaultFilename (string name) {
            defaultFilename = name;
        }

        /// <summary>
        /// Falls back to the shared CSV file name constant when no name was set or it is only
        /// whitespace.
        /// </summary>
        public string GetDefaultFilename () {
            return
                !string.IsNullOrWhiteSpace (defaultFilename) ? defaultFilename
                : Common.Constant.DEFAULTCSV_FILENAME;

        }
    }

    public class DriverConfigJson<DXTask> : BaseConfigJson<DXTask> where DXTask : BaseConfigTaskJson {
        public List<string> update { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        [DefaultValue(0)]
        public int watchdog { get; set; }

        public DriverConfigJson () {
            update = new List<string> ();
        }
    }

    public class BaseConfigTaskJson {
        [JsonProperty(Order = -10)]
        public bool enable { get; set; }
        public string desc { get; set; }
        [JsonProperty(Order = -9)]
        public string id { get; set; }
        public int watchdog { get; set; }
        [JsonProperty(Order = 1)]
        public List<Dictionary<string, object>> data { get; set; }

        /// <summary>
        /// A task read without these fields is enabled, has id "0" and a watchdog of 5000. Its data
        /// stays null until supplied.
        /// </summary>
        public BaseConfigTaskJson () {
            enable = true;
            desc = "";
            id = "0";
            watchdog = 5000;
        }

    }


    public class DriverConfigTaskJson : BaseConfigTaskJson {
        [JsonProperty(Order = -8)]
        public string url { get; set; }
        /// <summary>
        /// Replace makes a trigger read from JSON take the place of the default list instead of
        /// being combined with it.
        /// </summary>
        [JsonProperty(Order = -7, ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public object trigger { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? readOnly { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string @default { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string role { get; set; }

        public DriverConfigTaskJson () {
            readOnly = false;
            trigger = new List<string> { "1000" };
        }
    }

    public class HistorianConfigTaskJson : BaseConfigTaskJson {
        [JsonProperty(Order = -8)]
        public string url { get; set; }
        [JsonProperty(Order = -7)]
        public object trigger { get; set; }

        public HistorianConfigTaskJson () {
            url = "";
            trigger = new List<string> { };
        }
    }
}
