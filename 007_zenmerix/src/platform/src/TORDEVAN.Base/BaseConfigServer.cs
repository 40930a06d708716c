/*
 * Server settings resolved from their JSON form. The url is split into host and port by
 * Common.ReadServerSetting. Every other field is copied over as it is.
 */
using System;
using System.Collections.Generic;

namespace TORDEVAN;

public class BaseConfigServer : BaseConfigServerJson
{
    public int port { get; set; }

    public readonly bool reconnect;

    public BaseConfigServer() { }

    public BaseConfigServer(BaseConfigServerJson src, ref List<StatusMessage> msg)
    {
        if (src != null)
        {
            // On failure, url and port keep their defaults, a Failed message is added to the
            // caller's list, and the remaining fields are still copied.
            if (Common.ReadServerSetting(src.url, out var host, out var serverPort, 3881))
            {
                url = host;
                port = serverPort;
            }
            else
            {
                msg.Add(new StatusMessage()
                {
                    Type = StatusType.Failed,
                    Message = $"Failed to parse server {src.url}."
                });
            }

            // A blank project falls back to "DEM0", the same value the parameterless constructor
            // sets.
            project = string.IsNullOrWhiteSpace(src.project) ? "DEM0" : src.project;
            qos = src.qos;
            username = src.username;
            password = src.password;
            cert = src.cert;
            ca = src.ca;
            lwt = src.lwt;
            persistentSession = src.persistentSession;
            priority = src.priority;
            sslVerify = src.sslVerify;
            tls = src.tls;
        }
    }
}
