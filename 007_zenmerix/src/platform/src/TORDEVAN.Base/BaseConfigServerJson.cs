/*
 * JSON form of a server connection, with defaults of project "DEM0" and qos 1. Newtonsoft leaves
 * out null credentials and certificates, and leaves out flags that match their declared default,
 * so the written JSON carries only values that differ. Equals defines which fields count toward
 * server identity.
 */
using System;
using Newtonsoft.Json;

namespace TORDEVAN;

using System.ComponentModel;

public class BaseConfigServerJson : IEquatable<BaseConfigServerJson>
{
    public string url { get; set; }

    public string project { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string username { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string password { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string cert { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string ca { get; set; }

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    [DefaultValue(false)]
    public bool sslVerify { get; set; }

    /// <summary>
    /// This flag defaults to true, unlike the others, so it is written only when set to false.
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    [DefaultValue(true)]
    public bool lwt { get; set; } = true;

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    [DefaultValue(false)]
    public bool persistentSession { get; set; }

    public int qos { get; set; }

    /// <summary>
    /// With no DefaultValue attribute, the comparison is against false.
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool tls { get; set; }

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    [DefaultValue(0)]
    public int priority { get; set; }

    public BaseConfigServerJson()
    {
        project = "DEM0";
        qos = 1;
    }

    /// <summary>
    /// Only url, project, username, password, qos and persistentSession are compared. Two servers
    /// that differ only in TLS, certificates, lwt or priority count as equal.
    /// </summary>
    public bool Equals(BaseConfigServerJson other)
    {
        var urlEqual = url == null ? other.url == null : url.Equals(other.url);
        var projectEqual = project == null ? other.project == null : project.Equals(other.project);
        var userEqual = username == null ? other.username == null : username.Equals(other.username);
        var passEqual = password == null ? other.password == null : password.Equals(other.password);
        var qosEqual = qos.Equals(other.qos);
        var pSessEqual = persistentSession.Equals(other.persistentSession);

        return urlEqual && projectEqual && userEqual && passEqual && qosEqual && pSessEqual;
    }
}
