/*
 * Defines the value records used by the tag client and the rules for deciding when a tag has
 * changed. TagData splits a full topic path into topic and name and compares two samples by
 * timestamp, by exact value, or by an absolute or percentage deadband. TagOnChangeHandler keeps a
 * trigger type for each registered tag or wildcard pattern, plus a buffer holding the last sample
 * for each key; its Set reports whether a new sample should be passed on. ConnectorOption,
 * ConnectorOptionEx and SetOption carry connection and publish settings, and TagPayload holds a
 * single value as src, val and ts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace TORDEVAN
{
    public class TagData
    {
        public string Name { get; set; }
        public DateTime Timestamp { get; set; }
        public object Value { get; set; }
        public string Topic { get; set; }
        /// <summary>
        /// Splits at the last slash, so plant/line1/temp gives Topic plant/line1 and Name temp. A
        /// slash at index 0, or no slash at all, leaves the whole string as Name with an empty
        /// Topic, and a trailing slash gives an empty Name.
        /// </summary>
        public TagData(string _name, DateTime _timestamp, object _value)
        {
            var pos = _name.LastIndexOf('/');
            Name = pos > 0 ? _name.Substring(pos + 1) : _name;
            Timestamp = _timestamp;
            Value = _value;
            Topic = pos > 0 ? _name.Substring(0, pos) : "";
        }
        /// <summary>
        /// Compares timestamps first when the Timestamp flag is set, and values only if the
        /// timestamps matched. Values are compared with a zero threshold, which means the same
        /// runtime type and the same text. With neither flag set the result is true.
        /// </summary>
        public bool Equals(TagData src, OnChangeEnum type)
        {
            bool isTime = (type & OnChangeEnum.Timestamp) == OnChangeEnum.Timestamp;
            bool isVal = (type & OnChangeEnum.Value) == OnChangeEnum.Value;
            bool ret = true;
            if (isTime)
            {
                ret = Equals(src, CompareEnum.Timestamp, 0);
            }
            if (isVal && ret)
            {
                ret = Equals(src, CompareEnum.Value, 0);
            }
            return ret;
        }
        /// <summary>
        /// Names must match and the topic is not compared; a null src counts as different.
        /// Timestamps compare exactly. For any type other than Timestamp, Value or Percent, the
        /// samples are equal once the names match.
        /// </summary>
        public bool Equals(TagData src, CompareEnum type, object val)
        {
            if (src == null)
            {
                return false;
            }
            if (Name != src.Name)
            {
                return false;
            }
            if (type == CompareEnum.Timestamp)
            {
                if (Timestamp != src.Timestamp)
                {
                    return false;
                }
            }
            else if (type == CompareEnum.Value || type == CompareEnum.Percent)
            {
                // A null threshold counts as different. If either value is null, the two are equal
                // only when both are null.
                if (Object.Equals(val, null))
                {
                    return false;
                }
                if (Value == null || src.Value == null)
                {
                    return Value == src.Value;
                }
                // A threshold whose text is 0, such as int 0 or double 0.0, requires the same
                // runtime type and the same text, so int 5 and double 5.0 differ.
                if (val.ToString().Equals("0"))
                {
                    if (!Value.GetType().Equals(src.Value.GetType()))
                    {
                        return false;
                    }
                    if (!Value.ToString().Equals(src.Value.ToString()))
                    {
                        return false;
                    }
                }
                else if (IsObjNumber(Value) && IsObjNumber(src.Value) && IsObjNumber(val))
                {
                    // Numeric deadband using the threshold's absolute value. For Value, 10 and
                    // 10.4 with threshold 0.5 are equal. For Percent the change is relative to
                    // this sample, so 200 and 205 with threshold 2 give 0.025 > 0.02 and differ.
                    double val1 = Convert.ToDouble(Value);
                    double val2 = Convert.ToDouble(src.Value);
                    double thr = Math.Abs(Convert.ToDouble(val));
                    if (type == CompareEnum.Value)
                    {
                        if (Math.Abs(val2 - val1) > thr)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // A zero base value gives no relative change, so only another zero counts
                        // as equal.
                        if (val1 == 0)
                        {
                            return val2 == val1;
                        }
                        else
                        {
                            if (Math.Abs((val2 - val1) / val1) > thr / 100)
                            {
                                return false;
                            }
                        }
                    }
                }
                else
                {
                    // Non-numeric values, or a non-numeric threshold, fall back to comparing their
                    // text.
                    if (!Value.ToString().Equals(src.Value.ToString()))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// True for decimal and for primitive types other than bool and char, which covers the
        /// integer and floating types and nint/nuint. Null is not a number.
        /// </summary>
        private bool IsObjNumber(object obj)
        {
            if (Object.Equals(obj, null))
            {
                return false;
            }

            Type type = obj.GetType();
            type = Nullable.GetUnderlyingType(type) ?? type;

            if (type.IsPrimitive)
            {
                return type != typeof(Boolean) && type != typeof(Char);
            }

            return type == typeof(Decimal);
        }
        /// <summary>
        /// Computed from the current Value each time it is read, like IsNumber below.
        /// </summary>
        public VarEnum DataType { get { return ToVarEnum(Value); } }
        public bool IsNumber { get { return IsObjNumber(Value); } }
        private static System.Runtime.InteropServices.VarEnum ToVarEnum(object obj)
        {
            if (obj == null) { return VarEnum.VT_NULL; }

            return ToVarEnum(obj.GetType());
        }
        /// <summary>
        /// Maps the exact runtime type to a VarEnum: char maps to VT_I1, and nint and nuint map to
        /// VT_PTR. Any unlisted type, such as sbyte or an array, gives VT_EMPTY, while the overload
        /// above returns VT_NULL for a null value.
        /// </summary>
        private static System.Runtime.InteropServices.VarEnum ToVarEnum(Type type)
        {
            if (type == typeof(short)) { return VarEnum.VT_I2; }
            if (type == typeof(int)) { return VarEnum.VT_I4; }
            if (type == typeof(float)) { return VarEnum.VT_R4; }
            if (type == typeof(double)) { return VarEnum.VT_R8; }
            if (type == typeof(DateTime)) { return VarEnum.VT_DATE; }
            if (type == typeof(string)) { return VarEnum.VT_BSTR; }
            if (type == typeof(bool)) { return VarEnum.VT_BOOL; }
            if (type == typeof(decimal)) { return VarEnum.VT_DECIMAL; }

            if (type == typeof(char)) { return VarEnum.VT_I1; }
            if (type == typeof(byte)) { return VarEnum.VT_UI1; }
            if (type == typeof(ushort)) { return VarEnum.VT_UI2; }
            if (type == typeof(uint)) { return VarEnum.VT_UI4; }
            if (type == typeof(long)) { return VarEnum.VT_I8; }
            if (type == typeof(ulong)) { return VarEnum.VT_UI8; }
            if (type == typeof(nint)) { return VarEnum.VT_PTR; }
            if (type == typeof(nuint)) { return VarEnum.VT_PTR; }

            return VarEnum.VT_EMPTY;
        }
    }

    /// <summary>
    /// Flat form of one value. The constructor that takes only a TagData uses the tag Name as src
    /// and drops the Topic.
    /// </summary>
    public class TagPayload
    {
        public string src { get; set; }
        public object val { get; set; }
        public DateTime ts { get; set; }
        public TagPayload()
        {
        }
        public TagPayload(string _src, TagData _data)
        {
            src = _src;
            val = _data.Value;
            ts = _data.Timestamp;
        }
        public TagPayload(string _src, object _val, DateTime _ts)
        {
            src = _src;
            val = _val;
            ts = _ts;
        }
        public TagPayload(TagData _data)
        {
            src = _data.Name;
            val = _data.Value;
            ts = _data.Timestamp;
        }
    }

    public class ConnectorOption
    {
        /// <summary>
        /// Backing field for qos, starting at AtLeastOnce.
        /// </summary>
        private MQTTnet.Protocol.MqttQualityOfServiceLevel _qos = MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce;
        public bool lwt { set; get; } = true;
        public string willMsg { set; get; } = "{}";
        /// <summary>
        /// Copies the connection and behavior settings. willMsg, willTopic, customTopics,
        /// customTopicsOnly and uniqueId are not copied and keep their defaults on the new object.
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
        public ConnectorOption(string configFile)
        {
            this.configFile = configFile;
        }
        /// <summary>
        /// Builds options from a server entry. Settings the entry does not supply, such as
        /// application, fallbackAccount and licenseFree, stay at their defaults.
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
            reconnect = server.reconnect;
        }
        public string server { get; set; }
        public int port { get; set; }
        public string projectName { get; set; }
        /// <summary>
        /// Values outside 0 to 2 fall back to AtLeastOnce, so setting 5 and reading it back gives
        /// 1.
        /// </summary>
        public int qos { get { return (int)_qos; } set { _qos = value < 0 || value > 2 ? MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce : (MQTTnet.Protocol.MqttQualityOfServiceLevel)value; } }
        public string userName { get; set; }
        public string password { get; set; }
        public string fallbackAccount { get; set; }
        public string ca { get; set; }
        public string cert { get; set; }
        public bool sslVerify { get; set; }
        public bool tls { get; set; }
        public string application { get; set; }
        /// <summary>
        /// Settable only through the constructors; Tag.Connect requires it to be non-blank.
        /// </summary>
        public string configFile { get; private set; }
        public bool allowDataBounceBack { get; set; }
        public bool debugLog { get; set; }
        public bool reconnect { get; set; }

        public HashSet<string> customTopics { get; set; }
        public bool customTopicsOnly { get; set; }
        public bool readOnly { get; set; }
        public string willTopic { get; set; }

        public string uniqueId { get; set; }
        public string configHash { get; set; }
        public string redundancyGuid { get; set; }
        public bool licenseFree { get; set; }
    }

    /// <summary>
    /// Holds a list of server entries with one shared copy of the remaining settings.
    /// </summary>
    public class ConnectorOptionEx
    {
        public List<BaseConfigServer> servers { get; set; }
        public string application { get; set; }
        public string configFile { get; set; }
        public bool allowDataBounceBack { get; set; }
        public bool debugLog { get; set; }
        public string willTopic { get; set; }
        public string willMsg { get; set; } = "{}";
        public string uniqueId { get; set; }
        public string configHash { get; set; }
        public string redundancyGuid { get; set; }
        public string fallbackAccount { get; set; }
        public bool licenseFree { get; set; }
    }

    public class TagOnChangeHandler
    {
        /// <summary>
        /// Registered patterns use the default case-sensitive comparison, while the sample buffer
        /// ignores case, so lookups in the two can differ for names that differ only in case.
        /// </summary>
        Dictionary<string, OnChangeEnum> triggerType = new Dictionary<string, OnChangeEnum>();
        Dictionary<string, TagData> buffer = new Dictionary<string, TagData>(StringComparer.InvariantCultureIgnoreCase);
        public TagOnChangeHandler()
        {
        }
        public void Add(string tag, OnChangeEnum option)
        {
            Add(new List<string>() { tag }, option);
        }
        /// <summary>
        /// Registering a tag again replaces its trigger type. A null or empty list does nothing.
        /// </summary>
        public void Add(List<string> tags, OnChangeEnum option)
        {
            if (tags != null && tags.Any())
            {
                tags.ForEach(x =>
                {
                    triggerType[x] = option;
                });
            }
        }
        public void Remove(string tag)
        {
            Remove(new List<string>() { tag });
        }
        /// <summary>
        /// Removes only trigger types; buffered samples stay, so a tag registered again is compared
        /// against its old last value. Clear below likewise leaves the buffer intact.
        /// </summary>
        public void Remove(List<string> tags)
        {
            if (tags != null && tags.Any())
            {
                tags.ForEach(x =>
                {
                    triggerType.Remove(x);
                });
            }
        }
        public void Clear()
        {
            triggerType.Clear();
        }
        public long Count { get { return triggerType.Count; } }
        /// <summary>
        /// Returns whether the sample should be reported, and always stores it as the new last
        /// value under topic/name, or under the name alone when the topic is blank. It returns true
        /// when the trigger includes Any or no earlier sample exists. Otherwise it returns true
        /// only if TagData.Equals with the trigger type finds a difference; with a Value trigger,
        /// samples 5, 5, 6 return true, false, true. A trigger with none of these bits, such as
        /// None, returns false.
        /// </summary>
        public bool Set(TagData val)
        {
            if (val == null)
            {
                return false;
            }
            string key = String.IsNullOrWhiteSpace(val.Topic) ? val.Name : val.Topic + "/" + val.Name;
            OnChangeEnum type;
            bool found = FindTriggerType(key, out type);
            bool isVal = found && (type & OnChangeEnum.Value) == OnChangeEnum.Value;
            bool isTime = found && (type & OnChangeEnum.Timestamp) == OnChangeEnum.Timestamp;
            bool isAny = found && (type & OnChangeEnum.Any) == OnChangeEnum.Any;

            bool modify = false;
            bool exist = buffer.TryGetValue(key, out TagData dataOld);
            if (isVal || isTime || isAny)
            {
                if (!exist || isAny)
                {
                    modify = true;
                }
                else
                {
                    if (!dataOld.Equals(val, type))
                    {
                        modify = true;
                    }
                }
            }
            buffer[key] = val;
            return modify;
        }

        /// <summary>
        /// Tries the exact key first, then ORs together the trigger types of every pattern
        /// containing + or # that matches. For example, plant/+/temp with Value and plant/# with
        /// Timestamp both match plant/l1/temp and give Value|Timestamp. With no match it reports
        /// Any, so it always returns true and unregistered tags are always reported.
        /// </summary>
        private bool FindTriggerType(string name, out OnChangeEnum trigger)
        {
            bool found = false;
            found = triggerType.TryGetValue(name, out trigger);
            OnChangeEnum wildCardMatch = OnChangeEnum.None;
            if (!found)
            {
                triggerType
                  .Where(x => !String.IsNullOrWhiteSpace(x.Key) && (x.Key.Contains('+') || x.Key.Contains('#')))
                  .ToList()
                  .ForEach(x =>
                  {
                      if (TopicMatch(x.Key, name))
                      {
                          found = true;
                          wildCardMatch |= x.Value;
                      }
                  });
                if (found)
                {
                    trigger = wildCardMatch;
                }
            }

            if (!found)
            {
                found = true;
                trigger = OnChangeEnum.Any;
            }
            return found;
        }
        /// <summary>
        /// Matches a topic against an MQTT-style filter, where + stands for one level and # for all
        /// remaining levels at the end. The filter and the topic must agree on a leading $, so #
        /// does not match $sys/x, and a topic containing + or # never matches.
        /// </summary>
        private bool TopicMatch(string allowedTopic, string topic)
        {
            if (string.IsNullOrWhiteSpace(allowedTopic) || string.IsNullOrWhiteSpace(topic))
            {
                return false;
            }
            if (allowedTopic == topic)
            {
                return true;
            }

            int lsrc = topic.Length;
            int ldst = allowedTopic.Length;

            // Only ever tested for being nonzero, meaning at least one filter character has been
            // consumed, so the character before d exists.
            int lastlevel = 0;
            int d = 0;
            int s;
            if ((allowedTopic[d] == '$' && topic[0] != '$') || (topic[0] == '$' && allowedTopic[d] != '$'))
            {
                return false;
            }
            for (s = 0; d < ldst && s < lsrc;)
            {
                if ((topic[s] == '+' || topic[s] == '#'))
                {
                    return false;
                }

                if (allowedTopic[d] != topic[s] || s >= lsrc)
                {
                    // + must fill a whole level: its neighbours must be / or the ends of the
                    // filter. It consumes topic characters up to the next / or the end of the
                    // topic.
                    if (allowedTopic[d] == '+')
                    {
                        if (lastlevel > 0 && allowedTopic[d - 1] != '/')
                        {
                            return false;
                        }
                        if (d + 1 < ldst && allowedTopic[d + 1] != '/')
                        {
                            return false;
                        }
                        lastlevel++;
                        d++;
                        while (s < lsrc && topic[s] != '/')
                        {
                            s++;
                        }
                        if (s >= lsrc && d >= ldst)
                        {
                            return true;
                        }
                    }
                    else if (allowedTopic[d] == '#')
                    {
                        // # must start a level and be the last filter character; it then matches
                        // the rest of the topic.
                        if (lastlevel > 0 && allowedTopic[d - 1] != '/')
                        {
                            return false;
                        }
                        if (d + 1 < ldst)
                        {
                            return false;
                        }
                        return true;
                    }
                    else if (s >= lsrc && lastlevel > 0 && allowedTopic[d - 1] == '+' && allowedTopic[d] == '/' && allowedTopic[d + 1] == '#')
                    {
                        return true;
                    }
                    else
                    {
                        // Any other mismatching character leads to false.
                        while (d < ldst)
                        {
                            if (allowedTopic[d] == '#')
                            {
                                if (d + 1 < ldst)
                                {
                                    return false;
                                }
                            }
                            lastlevel++;
                            d++;
                        }
                        return false;
                    }
                }
                else
                {
                    // On the last topic character, a filter ending in /# also matches, so a/#
                    // matches a itself.
                    if (s + 1 >= lsrc)
                    {
                        if ((d + 2 < ldst) && allowedTopic[d + 1] == '/' && allowedTopic[d + 2] == '#')
                        {
                            if (d + 3 >= ldst)
                            {
                                return true;
                            }
                        }
                    }

                    lastlevel++;
                    d++;
                    s++;
                    if (d >= ldst && s >= lsrc)
                    {
                        return true;
                    }
                    else if (s >= lsrc)
                    {
                        // A topic that ends right after a / still matches a final + level, so a/+
                        // matches a/. Any other remaining filter text fails.
                        if (allowedTopic[d] == '+')
                        {
                            if (d + 1 >= ldst)
                            {
                                if (lastlevel > 0 && allowedTopic[d - 1] != '/')
                                {
                                    return false;
                                }
                                lastlevel++;
                                d++;
                                return true;
                            }
                        }
                        if (d < ldst)
                        {
                            return false;
                        }
                    }
                }
            }

            // Leftover characters on either side mean the topic and the filter did not line up.
            if (s < lsrc || d < ldst)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Looks up the last buffered sample by its full topic/name key, ignoring case. A blank tag
        /// returns false with val set to null.
        /// </summary>
        public bool Get(string tag, out TagData val)
        {
            val = null;
            if (string.IsNullOrWhiteSpace(tag))
            {
                return false;
            }
            bool found = false;
            try
            {
                found = buffer.TryGetValue(tag, out val);
            }
            catch (Exception)
            {
            }
            return found;
        }
        /// <summary>
        /// A new list copied from the registrations on each read.
        /// </summary>
        public List<string> Keys { get { return triggerType.Keys.ToList(); } }
        /// <summary>
        /// Exact, case-sensitive check of registrations; wildcard patterns are not applied.
        /// </summary>
        public bool HasKey(string tag)
        {
            return triggerType.ContainsKey(tag);
        }
    }

    /// <summary>
    /// Publish settings. The constructor sets retain to true and leaves the others off or null.
    /// </summary>
    public class SetOption
    {
        public bool retain { get; set; }
        public string pubToTargetedReceriver { get; set; }
        public bool rawValueAsPayload { get; set; }
        public bool useMultipubTopic { get; set; }
        public string role { get; set; }
        public bool useRawTopic { get; set; }
        public SetOption()
        {
            retain = true;
            pubToTargetedReceriver = null;
            rawValueAsPayload = false;
            useMultipubTopic = false;
            role = null;
        }
    }
}
