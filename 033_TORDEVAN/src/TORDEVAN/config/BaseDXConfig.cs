/*
 * Builds a runtime server entry from its JSON form: the url text is split into url and port by
 * Common.ReadServerSetting, and the other connection fields are copied across. If the url fails to
 * parse, a Failed message goes into the caller's list while the other fields are still copied.
 */
using System.Collections.Generic;

namespace TORDEVAN {
    public class BaseConfigServer : BaseConfigServerJson {
        public readonly bool reconnect;
        public int port { get; set; }

        public BaseConfigServer () { }

        /// <summary>
        /// A null src leaves every field at the JSON-class defaults. msg must be non-null whenever
        /// the url fails to parse, since the failure is appended to it.
        /// </summary>
        public BaseConfigServer (BaseConfigServerJson src, ref List<StatusMessage> msg) {
            if (src != null) {
                if (Common.ReadServerSetting (src.url, out string url, out int port, 3881)) {
                    this.url = url;
                    this.port = port;
                } else {
                    msg.Add (new StatusMessage {
                        Type = StatusType.Failed, Message = $"Failed to parse server {src.url}."
                    });
                }

                project = string.IsNullOrWhiteSpace (src.project) ? "DEM0" : src.project;
                qos = src.qos;
                username = src.username;
                password = src.password;
                cert = src.cert;
                ca = src.ca;
                lwt = src.lwt;
                priority = src.priority;
                sslVerify = src.sslVerify;
                tls = src.tls;
            }
        }

    }
}
