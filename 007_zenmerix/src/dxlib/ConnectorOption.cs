/*
 * Holds MQTT connection settings and decides, per topic, whether an incoming tag value counts as a
 * change. ConnectorOption gathers broker, credential, TLS and session settings. It can be built as
 * a copy, from a config-file path, or from one BaseConfigServer entry, and it keeps QoS as an
 * MQTTnet level clamped to 0..2. TagOnChangeHandler maps exact topics or MQTT-style wildcard
 * filters to OnChangeEnum options. On each Set it stores the latest TagData under its full topic
 * and reports whether the value changed under the option that matched. SetOption carries
 * per-publish flags with their defaults.
 */
using MQTTnet.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORDEVAN
{
    /// <summary>
    /// Holds the list of servers plus settings that apply to all of them; it has no broker address,
    /// port or credentials of its own.
    /// </summary>
    public class ConnectorOptionEx
    {
        public List<BaseConfigServer> servers { get; set; }

        public string application { get; set; }
        public string configFile { get; set; }
        public bool allowDataBounceBack { get; set; }
        public bool debugLog { get; set; }

        public string willMsg { get; set; } = "{}";
        public string willTopic { get; set; }
        public string uniqueId { get; set; }

        public string configHash { get; set; }

        public string redundancyGuid { get; set; }

        public string fallbackAccount { get; set; }
        public bool licenseFree { get; set; }
    }

    public class ConnectorOption
    {
        /// <summary>
        /// Copies field by field, but customTopics, customTopicsOnly, willMsg, willTopic and
        /// uniqueId are not copied, so the new instance keeps null, false, "{}", null and null for
        /// them.
        /// </summary>
        public ConnectorOption(ConnectorOption copy)
        {
            server = copy.server;
            port = copy.port;
            projectName = copy.projectName;
            qos = copy.qos;
            userName = copy.userName;
            password = copy.password;
            fallbackAccount = copy.fallbackAccount;
            cert = copy.cert;
            ca = copy.ca;
            sslVerify = copy.sslVerify;
            tls = copy.tls;
            lwt = copy.lwt;
            persistentSession = copy.persistentSession;
            readOnly = copy.readOnly;
            application = copy.application;
            configFile = copy.configFile;
            allowDataBounceBack = copy.allowDataBounceBack;
            debugLog = copy.debugLog;
            reconnect = copy.reconnect;
            configHash = copy.configHash;
            redundancyGuid = copy.redundancyGuid;
            licenseFree = copy.licenseFree;
        }

        /// <summary>
        /// configFile has a private setter, so a constructor is the only place it is set; every
        /// other setting keeps its initializer, for example lwt true and qos 1.
        /// </summary>
        public ConnectorOption(string configFile)
        {
            this.configFile = configFile;
        }

        /// <summary>
        /// Chains to the configFile constructor first, then takes connection fields from the server
        /// entry. Its qos goes through the clamping setter, so an entry with qos 3 becomes
        /// AtLeastOnce, while application, debugLog and fallbackAccount stay at their defaults.
        /// </summary>
        public ConnectorOption(BaseConfigServer server, string configFile) : this(configFile)
        {
            this.server = server.url;
            port = server.port;
            projectName = server.project;
            qos = server.qos;
            userName = server.username;
            password = server.password;
            ca = server.ca;
            cert = server.cert;
            sslVerify = server.sslVerify;
            tls = server.tls;
            lwt = server.lwt;
            persistentSession = server.persistentSession;
            reconnect = server.reconnect;
        }

        public string server { get; set; }
        public int port { get; set; }
        public string projectName { get; set; }

        /// <summary>
        /// Because of this initializer, qos reads 1 until it is set.
        /// </summary>
        private MqttQualityOfServiceLevel _qos = MqttQualityOfServiceLevel.AtLeastOnce;
        public int qos
        {
            get { return (int)_qos; }
            // Out-of-range input falls back to AtLeastOnce instead of throwing: setting 2 keeps
            // ExactlyOnce, while setting 5 or -1 reads back as 1.
            set { _qos = (value < 0 || value > 2) ? MqttQualityOfServiceLevel.AtLeastOnce : (MqttQualityOfServiceLevel)value; }
        }
        public string userName { get; set; }
        public string password { get; set; }
        public string fallbackAccount { get; set; }
        public string ca { get; set; }
        public string cert { get; set; }
        public bool sslVerify { get; set; }
        public bool tls { get; set; }
        public bool lwt { get; set; } = true;
        public bool persistentSession { get; set; }
        public string application { get; set; }
        public string configFile { get; private set; } = null;
        public bool allowDataBounceBack { get; set; }
        public bool debugLog { get; set; }
        public bool reconnect { get; set; }

        
       public HashSet<string> customTopics { get; set; } = null;
        public bool customTopicsOnly { get; set; } = false;
        public bool readOnly { get; set; } = false;

        public string willMsg { get; set; } = "{}";
        public string willTopic { get; set; }
        public string uniqueId { get; set; }
        public string configHash { get; set; }
        public string redundancyGuid { get; set; }
        public bool licenseFree { get; set; }
    }

    /// <summary>
    /// Keeps two independent tables: _handlerTags holds the registered topics or filters with their
    /// options, and _values holds the last TagData seen per full topic. Only Set writes _values,
    /// and Keys, Count, HasKey and Clear touch only _handlerTags.
    /// </summary>
    public class TagOnChangeHandler
    {
        /// <summary>
        /// Uses the default comparer, so filter keys are case-sensitive while _values ignores case;
        /// a value stored for "Line/Temp" is still found by Get("line/temp").
        /// </summary>
        Dictionary<string, OnChangeEnum> _handlerTags = new Dictionary<string, OnChangeEnum>();

        Dictionary<string, TagData> _values = new Dictionary<string, TagData>(StringComparer.InvariantCultureIgnoreCase);

        public TagOnChangeHandler() { }

        public void Add(string tag, OnChangeEnum option)
        {
            Add([tag], option);
        }

        public void Add(List<string> tags, OnChangeEnum option)
        {
            if (tags != null && tags.Any())
            {
                tags.ForEach(item =>
                {
                    // The indexer overwrites, so when a tag is added again the last option wins
                    // rather than being combined.
                    _handlerTags[item] = option;
                });
            }
        }

        public void Remove(string tag)
        {
            Remove([tag]);
        }

        public void Remove(List<string> tags)
        {
            // A null or empty list is ignored, and removing a tag that was never added changes
            // nothing.
            if (tags != null && tags.Any())
            {
                tags.ForEach(item =>
                {
                    RemoveTag(item);
                });
            }
        }

        public void Clear()
        {
            // Clears only the filter table; stored values remain, so Get still returns them and
            // Set still compares against them.
            _handlerTags.Clear();
        }

        /// <summary>
        /// Resolves the option in three steps. An exact key wins outright; otherwise every key
        /// containing '+' or '#' is tried with Match and the options of all matching filters are
        /// OR-ed together; if nothing matches, the result is Any. The method therefore returns true
        /// in every case. Example: with filters "a/+"=Value and "a/#"=Timestamp, topic "a/b" gets
        /// Value|Timestamp.
        /// </summary>
        private bool TryGetOnChangeOption(string tagTopic, out OnChangeEnum onChangeOption)
        {
            bool found = _handlerTags.TryGetValue(tagTopic, out onChangeOption);
            OnChangeEnum matchedOption = OnChangeEnum.None;

            if (!found)
            {
                _handlerTags.Where(item => !string.IsNullOrWhiteSpace(item.Key) && (item.Key.Contains('+') || item.Key.Contains("#"))).ToList().ForEach(item =>
                {
                    if (Match(item.Key, tagTopic))
                    {
                        found = true;
                        matchedOption |= item.Value;
                    }
                });
                if (found)
                {
                    onChangeOption = matchedOption;
                }
            }

            if (!found)
            {
                found = true;
                onChangeOption = OnChangeEnum.Any;
            }

            return found;
        }

        /// <summary>
        /// Tests filter item against concrete topic tag by walking both strings, ii in the filter
        /// and jj in the topic. Equal characters advance both, '+' consumes the topic up to the
        /// next '/', '#' accepts the rest, and a literal mismatch ends in false. Traced: for
        /// "a/+/c" against "a/b/c", 'a' and '/' match, '+' skips "b", then "/c" matches and both
        /// strings end together, so the result is true.
        /// </summary>
        private bool Match(string item, string tag)
        {
            if (string.IsNullOrWhiteSpace(item) || string.IsNullOrWhiteSpace(tag))
            {
                return false;
            }

            if (item == tag)
            {
                return true;
            }
            int orgMsgLen = tag.Length;
            int subTopicLen = item.Length;

            // skip stays 0 only while the filter is at its first character; the wildcard checks
            // use skip > 0 to know that item[ii - 1] can be read.
            int jj = 0, skip = 0; ;

            int ii = 0;
            // A topic starting with '$' matches only a filter that also starts with '$', and the
            // reverse holds too, so "#" does not match "$SYS/x".
            if ((item[ii] == '$' && tag[jj] != '$') || (tag[jj] == '$' && item[ii] != '$'))
            {
                return false;
            }

            while (ii < subTopicLen && jj < orgMsgLen)
            {
                // Wildcards are only meaningful in filters, so a topic that contains one matches
                // nothing.
                if (tag[jj] == '+' || tag[jj] == '#')
                {
                    return false;// invalid data received
                }



                if ((item[ii] != tag[jj]) || jj >= orgMsgLen)
                {
                    if (item[ii] == '+')
                    {
                        // check multi-level wildcard '\'.
                        if (skip > 0 && item[ii - 1] != '/')
                        {
                            return false;
                        }

                        // check single-level wildcard '+' at end.
                        if (ii + 1 < subTopicLen && item[ii + 1] != '/')
                        {
                            return false;
                        }

                        skip++;
                        ii++;

                        // skip the rest of this level of the message.
                        while (jj < orgMsgLen && !(tag[jj] == '/'))
                        {
                            jj++;
                        }

                        // If '+' was the last filter level and the topic ended within that level,
                        // the match is complete; otherwise both indices now sit on a '/' and the
                        // loop continues.
                        if (jj >= orgMsgLen && ii >= subTopicLen)
                        {
                            return true;
                        }
                    }
                    else if (item[ii] == '#')
                    {
                        // check multi-level wildcard '\'.
                        if (skip > 0 && item[ii - 1] != '/')
                        {
                            return false;
                        }

                        // check multi-level wildcard at end.
                        if (ii + 1 < subTopicLen)
                        {
                            return false;
                        }

                        // multi-level wildcard at end matches all data.
                        return true;
                    }
                    else
                    {
                        // if previous token matched a single-level wildcard character,
                        // and the last layer name matches, then ok.
                        if ((jj >= orgMsgLen) && (skip > 0) && (item[ii - 1] == '+') && (item[ii] == '/') && (item[ii + 1] == '#'))
                        {
                            return true;
                        }

                        // Whatever this scan finds, a literal mismatch ends in false.
                        while (ii < subTopicLen)
                        {
                            if ((item[ii] == '#') && (ii + 1 < subTopicLen))
                            {
                                return false;
                            }
                            skip++;
                            ii++;
                        }

                        return false;

                    }
                }
                else
                {
                    // message ends here and the filter ends with '/#'.
                    if ((jj + 1 >= orgMsgLen) && (ii + 2 < subTopicLen) && (item[ii + 1] == '/' && item[ii + 2] == '#' && ii + 3 >= subTopicLen))
                    {
                        return true;
                    }

                    skip++;
                    ii++;
                    jj++;

                    if (ii >= subTopicLen && jj >= orgMsgLen)
                    {
                        return true;
                    }

                    // check if last layer of message matches a single-level
                    // wildcard at the end of the filter.
                    if (jj >= orgMsgLen && (item[ii]) == '+' && ii + 1 >= subTopicLen)
                    {
                        // last character in filter must be a '/'.
                        if (skip > 0 && item[ii - 1] != '/')
                        {
                            return false;
                        }
                        skip++;
                        ii++;
                        // Leaves the loop with ii past the filter's end, so the final check makes
                        // "a/+" match "a/" with its empty last level.
                        break;
                    }
                }
            }

            // Reached when either string runs out, and true only if both were used up together;
            // "a/b" against "a/b/c" therefore fails.
            return (jj >= orgMsgLen && ii >= subTopicLen);
        }
        /// <summary>
        /// Returns the last value Set stored under that full topic, compared without regard to
        /// case; a blank tag returns false with val null.
        /// </summary>
        public bool Get(string tag, out TagData val)
        {
            val = null;
            if (string.IsNullOrWhiteSpace(tag))
            {
                return false;
            }
            bool b = false;

            try
            {
                b = _values.TryGetValue(tag, out val);
            }
            catch (Exception)
            {

            }
            
            return b;
        }
        /// <summary>
        /// Keys and Count describe registered filters, not stored values.
        /// </summary>
        public List<string> Keys { get { return _handlerTags.Keys.ToList(); } }
        public long Count { get { return _handlerTags.Count; } }

        public bool Set(TagData val)
        {
            if (val == null)
            {
                return false;
            }

            // Example: Topic "plant/line1" with Name "temp" gives "plant/line1/temp"; a blank
            // Topic uses Name alone.
            string topic = string.IsNullOrWhiteSpace(val.Topic) ? val.Name : val.Topic + "/" + val.Name;
            OnChangeEnum onChangeOptions;
            // handle topics with wildcards
            bool handledByOnChangeDefinition = this.TryGetOnChangeOption(topic, out onChangeOptions);

            // Each flag is set only when every bit of that enum value is present in the resolved
            // option.
            bool valueChange = handledByOnChangeDefinition && (onChangeOptions & OnChangeEnum.Value) == OnChangeEnum.Value;
            bool timeChange = handledByOnChangeDefinition && (onChangeOptions & OnChangeEnum.Timestamp) == OnChangeEnum.Timestamp;
            bool any = handledByOnChangeDefinition && (onChangeOptions & OnChangeEnum.Any) == OnChangeEnum.Any;

            bool valueChanged = false;
            bool keyExists = _values.TryGetValue(topic, out TagData prevVal);
            if (valueChange || timeChange || any)
            {
                // A first value for a topic, or an option that includes Any, always counts as a
                // change; otherwise TagData.Equals decides using the resolved option. Topics
                // matching no filter resolve to Any, so only topics under a registered filter can
                // report no change.
                if (!keyExists || any)
                {
                    valueChanged = true;
                }
                else if (!prevVal.Equals(val, onChangeOptions))
                {
                    valueChanged = true;
                }
            }

            // The value is stored even when no change is reported, so the next Set compares
            // against the newest value.
            _values[topic] = val;

            return valueChanged;
        }
        /// <summary>
        /// Does an exact, case-sensitive key lookup; unlike Set, it does not match wildcard
        /// filters.
        /// </summary>
        public bool HasKey(string tag)
        {
            return _handlerTags.ContainsKey(tag);
        }

        void RemoveTag(string item)
        {

            _handlerTags.Remove(item);
        }

        
    }


    /// <summary>
    /// Per-publish settings: retain defaults to true, and every other member defaults to false or
    /// null.
    /// </summary>
    public class SetOption
    {
        public bool retain { get; set; } = true;
        public string pubToTargetedReceriver { get; set; } = null;
        public bool rawValueAsPayload { get; set; } = false;

        public bool useMultipubTopic { get; set; } = false;
        public string role { get; set; } = null;

        public bool useRawTopic { get; set; } = false;
    }
}
