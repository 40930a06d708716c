/*
 * Defines the configuration model for an OPC UA client driver. The JSON classes hold the
 * deserialized settings, and the runtime classes are built from them through base-class
 * constructors and the Create factory overrides. Each runtime task copies its connection settings
 * from its JSON task. It then derives securityMode from the legacy secureConnection field when
 * securityMode is blank. A loaded module whose JSON has no task list gets one default OPC UA
 * connection added.
 */
using System;
using System.Collections.Generic;
using TORDEVAN;

namespace dxopcuacli
{

    public class OpcUaConfigJson : DriverConfigJson<OpcUaConfigTaskJson>
    {
        /// <summary>
        /// Builds a sample configuration: module "module01" with one enabled, subscription-based
        /// task at localhost port 49320. It has no credentials, security "none", and its data
        /// points come from the CSV file named under the "$csv" key.
        /// </summary>
        public static OpcUaConfigJson Default()
        {
            var config = new OpcUaConfigJson()
            {
                id = "module01",

                update = new List<string>() { "1000" },

                meta = new BaseConfigMeta()
                {
                    name = "dxopcuacli"
                },

                task = new List<OpcUaConfigTaskJson>()
                {
                    new OpcUaConfigTaskJson()
                    {
                        enable = true,

                        id = "opcua01",

                        desc = "OPC UA client",

                        url = "opc.tcp://localhost:49320",

                        username = "",

                        password = "",

                        securityMode = "none",

                        appCert = "",

                        userCert = "",

                        subscription = true,

                        trigger = new List<string>() { "1000" },

                        maxPoll = 0,

                        readOnly = false,

                        watchdog = 5000,

                        data = new List<Dictionary<string, object>>()
                        {
                            new Dictionary<string, object>()
                            {
                                { "$csv", "dxopcuacli.csv" }
                            }
                        }
                    }
                }

            }; // OpcUaConfigJson()
            return config;
        } // Default()

    } //OpcUaConfigJson

    public class OpcUaConfigTaskJson : DriverConfigTaskJson
    {
        public string username { get; set; }

        public string password { get; set; }

        // Obsolete: bool or file path string. Superseded by securityMode.
        public object secureConnection { get; set; }

        // "none" or "best"
        public string securityMode { get; set; }

        public string appCert { get; set; }

        public string userCert { get; set; }

        public bool subscription { get; set; }

        public int maxPoll { get; set; }

        /// <summary>
        /// These are the values a task keeps for fields its JSON never sets. securityMode stays
        /// null here, so a file that omits it falls through to the legacy migration.
        /// </summary>
        public OpcUaConfigTaskJson()
        {
            url = "opc.tcp://localhost:49320";

            username = "";

            password = "";

            subscription = true;
        }

    } //OpcUaConfigTask

    public class OpcUaConfigData : DriverConfigData<OpcUaConfigData>
    {
        public OpcUaConfigData()
        {
        }

        public OpcUaConfigData(DriverConfigDataCsv src, string moduleId, string taskId) : base(src, moduleId, taskId)
        {
        }

        public override OpcUaConfigData Create(dynamic src, string moduleId, string taskid) => new OpcUaConfigData(src, moduleId, taskid);

    } //OpcUaConfigData

    public class OpcUaConfigTask : DriverConfigTask<OpcUaConfigTask, OpcUaConfigData, DriverConfigDataCsv>
    {

        public string username { get; set; }

        public string password { get; set; }

        // Obsolete: bool or file path string. Superseded by securityMode.
        public object secureConnection { get; set; }

        // "none" or "best"
        public string securityMode { get; set; }

        public string appCert { get; set; }

        public string userCert { get; set; }

        public bool subscription { get; set; }

        public int maxPoll { get; set; }

        /// <summary>
        /// The failure count and circuit fields have no JSON counterpart and are not copied by the
        /// constructor. Each new task therefore starts with zero failures, the circuit closed and
        /// the opened time at DateTime.MinValue.
        /// </summary>
        public int consecutiveFailures { get; set; } = 0;
        public bool circuitOpen { get; set; } = false;
        public DateTime circuitOpenedAt { get; set; } = DateTime.MinValue;

        public OpcUaConfigTask() : base()
        { }

        public OpcUaConfigTask(OpcUaConfigTaskJson src, string configPath, string moduleId, ref List<StatusMessage> msg) : base(src, configPath, moduleId, ref msg)
        {
            // A null source leaves every field at its default and skips the security migration.
            if (src != null)
            {
                username = src.username;
                password = src.password;
                secureConnection = src.secureConnection;
                securityMode = src.securityMode;
                appCert = src.appCert;
                userCert = src.userCert;
                subscription = src.subscription;
                maxPoll = src.maxPoll;

                // Legacy migration: if no securityMode was provided but old fields are present
                MigrateLegacySecureConnection();
            }
        } // OpcUaConfigTask( ... )

        /// <summary>
        /// Runs only when securityMode is null or whitespace; any explicit mode, even an
        /// unrecognized one, is kept and secureConnection is ignored. Examples: true gives "best"
        /// with the existing cert paths. A string "certs/app.pfx" gives "best" and overwrites both
        /// appCert and userCert with that path. false, null, a blank string or any other type gives
        /// "none".
        /// </summary>
        private void MigrateLegacySecureConnection()
        {
            if (!string.IsNullOrWhiteSpace(securityMode))
                return;

            securityMode = "none";
            // Null cert paths become empty strings only on this migration path. When securityMode
            // was given, they can stay null.
            appCert = appCert ?? "";
            userCert = userCert ?? "";

            if (secureConnection is bool useSecure)
            {
                if (useSecure)
                    securityMode = "best";
            }
            else if (secureConnection is string certPath && !string.IsNullOrWhiteSpace(certPath))
            {
                securityMode = "best";
                appCert = certPath;
                userCert = certPath;
            }
        } // MigrateLegacySecureConnection()

        /// <summary>
        /// The source is dynamic, so the matching constructor is chosen at run time. This lets the
        /// generic base class build the derived task type.
        /// </summary>
        public override OpcUaConfigTask Create(dynamic src, string configPath, string moduleId, ref List<StatusMessage> msg) =>
            new OpcUaConfigTask(src, configPath, moduleId, ref msg);

    } //OpcUaConfigTask

    public class OpcUaConfig : DriverConfig<OpcUaConfig, OpcUaConfigTask, OpcUaConfigTaskJson>
    {
        public OpcUaConfig() : base()
        { }

        public OpcUaConfig(OpcUaConfigJson src, string srcPath, ref List<StatusMessage> msg) : base(src, srcPath, ref msg)
        {
            // The base constructor has already read src. This covers a JSON with no "task" array
            // at all, not an empty one. The added task mirrors the one in Default(), except that
            // its trigger list is empty.
            if (src != null && src.task == null)
            {
                // add a blank connection
                task.Add(new OpcUaConfigTask(new OpcUaConfigTaskJson() { enable = true, id = "opcua01", url = "opc.tcp://localhost:49320", username = "", password = "", securityMode = "none", appCert = "", userCert = "", subscription = true, trigger = new List<string>(), maxPoll = 0, readOnly = false, watchdog = 5000, data = new List<Dictionary<string, object>>() { new Dictionary<string, object>() { { "$csv", "dxopcuacli.csv" } } } }, srcPath, id, ref msg));
            }
        }

        public override OpcUaConfig Create(dynamic src, string srcPath, ref List<StatusMessage> msg) =>
            new OpcUaConfig(src, srcPath, ref msg);

    } //OpcUaConfig

} //namespace dxopcuacli
