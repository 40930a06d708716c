/*
 * Connects to an MQTT tag broker through an MqttConnector and forwards its register, get, set and
 * remove calls, dropping them once the instance is stopped or before Connect has run. Connect also
 * checks the license once per process and keeps it in static fields shared by every Tag instance.
 * If that license has an expiry time, a 15-second timer posts countdown warnings and then stops
 * the instance. All notices reach the caller as synthetic "$sys.license..." tags through the same
 * data callback that receives broker data. TagData holds one tag value and compares two values by
 * timestamp, exact value, absolute tolerance or percentage.
 */
using TORDEVAN;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Threading;


namespace TORDEVAN
{
    /// <summary>
    /// General object for operation which is common for most controller brand.
    /// </summary>
    public class Tag
    {
        public MqttConnector connector
        {
            get { return _connector; }
            private set { _connector = value; }
        }

        public string ProjectName
        {
            get { return nameProject; }
        }

        /// <summary>
        /// Read by check_payload_length to log oversize warnings, so it must be set before Set is
        /// called with large values.
        /// </summary>
        public Status status;
        /// <summary>
        /// Caller's data callback from Connect; both broker data (through OnData) and EmitTag
        /// notices go through it.
        /// </summary>
        private OnChange cbData;
        private OnConnect cbConnect;
        /// <summary>
        /// Set by StopCallback when the license expires; it blocks Register, Get, Set, Remove and
        /// the unregister calls until the next Connect clears it.
        /// </summary>
        private bool stopped = false;
        private string configFile = "";
        private string nameProject;
        private string nameServer;
        private MqttConnector _connector;

        /// <summary>
        /// Static, so the license file is read at most once per process, even across several
        /// instances and reconnects.
        /// </summary>
        private static bool licenseChecked = false;
        private static LicenseInfo license;
        /// <summary>
        /// Set by InheritLicenseExpire; applied only at the first license check, so it must be set
        /// before the first Connect that checks the license.
        /// </summary>
        private static DateTime? licenseExpireOverride;
        /// <summary>
        /// Static, but its callback belongs to the instance that created it, so only that instance
        /// is stopped on expiry.
        /// </summary>
        private static Timer licenseExpireTimer;
        /// <summary>
        /// Stops the license token from being emitted again, across all instances, until
        /// ResetLicenseSession clears it.
        /// </summary>
        private static bool systemStoppedFired = false;

        /// <summary>
        /// Sends the license object, then a warning or success notice, then starts the expiry timer
        /// if the license has an expiry time.
        /// </summary>
        private void EmitLicenseToken(LicenseInfo lic)
        {
            if (systemStoppedFired) return;
            systemStoppedFired = true;

            EmitTag("$sys.license", lic);

            if (lic.type != LicenseType.REGISTERED)
            {
                string triallabel = lic.reason;
                // The notice is added only when the reason is not blank and the license is not
                // DEMO; for DEMO the reason is sent unchanged.
                if (!string.IsNullOrWhiteSpace(triallabel) && lic.type != LicenseType.DEMO)
                    triallabel += "\nThe system is fully functional before authorization, but only run for 2 hours every time it is started.";

                EmitTag("$sys.license.state.warning", triallabel);
            }
            else
            {
                EmitTag("$sys.license.state.success", lic.reason);
            }
            if (lic.expireTime.HasValue)
            {
                if (licenseExpireTimer != null)
                {
                    licenseExpireTimer.Dispose();
                    licenseExpireTimer = null;
                }
                // wait for previous license tag comsumed
                Task.Delay(1000);
                EmitTag("$sys.license.state.warning", $"System will shutdown after {lic.expireTime.Value:yyyy-MM-dd HH:mm:ss}.");
                // Lines the first tick up with a quarter-minute mark, for example second 7 gives
                // (53 % 15) = 8, so 8000 ms and a first tick at second 15; at second 0 it fires at
                // once.
                int initialDelayMs = ((60 - DateTime.Now.Second) % 15) * 1000;
                licenseExpireTimer = new Timer(StopCallback, lic.expireTime.Value, initialDelayMs, 15000);
            }
        }
        /// <summary>
        /// Sends one tag straight to the data callback with empty topics and the current UTC time;
        /// any exception from the callback is swallowed so license handling carries on.
        /// </summary>
        private void EmitTag(string tagName, object val)
        {
            try
            {
                cbData?.Invoke(new List<TagData> { new TagData(tagName, DateTime.UtcNow, val) }, string.Empty, string.Empty);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Lets the license token be emitted again and stops any running countdown; the loaded
        /// license and licenseChecked stay as they are.
        /// </summary>
        public static void ResetLicenseSession()
        {
            systemStoppedFired = false;
            if (licenseExpireTimer != null)
            {
                licenseExpireTimer.Dispose();
                licenseExpireTimer = null;
            }
        }

        /// <summary>
        /// Null when no license was loaded or it has no expiry time.
        /// </summary>
        public static long? LicenseExpireTicks => license?.expireTime?.Ticks;

        /// <summary>
        /// Zero or negative ticks are ignored, leaving any earlier override in place.
        /// </summary>
        public static void InheritLicenseExpire(long ticks)
        {
            if (ticks <= 0) return;
            licenseExpireOverride = new DateTime(ticks);
        }

        // New expireTime is the smaller (closer-to-now) of the computed
        // and any inherited override.
        public static DateTime? ClampExpireTime(DateTime? computed, DateTime? inherited)
        {
            // With either value missing the computed one is returned, so an inherited time can
            // never add an expiry. Example: computed 12:00 and inherited 11:00 gives 11:00.
            if (!computed.HasValue || !inherited.HasValue) return computed;
            return inherited.Value < computed.Value ? inherited : computed;
        }

        private static void ApplyLicenseClamp()
        {
            if (license != null)
                license.expireTime = ClampExpireTime(license.expireTime, licenseExpireOverride);
        }
        /// <summary>
        /// Register tags whose value changes will be notified.
        /// </summary>
        /// <param name="tag">String</param>
        /// <param name="option">OnChangeEnum</param>
        public void Register(string tag, OnChangeEnum option)
        {
            Register(new List<string>() { tag }, option);
        }

        /// <summary>
        /// Register tags whose value changes will be notified.
        /// </summary>
        /// <param name="tag">List of String</param>
        /// <param name="option">OnChangeEnum</param>
        public void Register(List<string> tag, OnChangeEnum option)
        {
            // Before Connect, after Disconnect, or once stopped, the call does nothing.
            if (connector != null && !stopped)
                connector.Register(tag, option);
        }

        /// <summary>
        /// Unregister tags which was registered.
        /// </summary>
        /// <param name="tag">List of String</param>
        public void Unregister(List<string> tag)
        {
            if (connector != null && !stopped)
                connector.Unregister(tag);
        }

        /// <summary>
        /// Unregister all tags which were registered.
        /// </summary>
        public void UnregisterAll()
        {
            if (connector != null && !stopped)
                connector.UnregisterAll();
        }

        /// <summary>
        /// Get value from a single tag.
        /// </summary>
        /// <param name="tag">String</param>
        /// <param name="option">OnChangeEnum</param>
        /// <param name="delay">Long</param>
        /// <returns>TagData</returns>
        public TagData Get(string tag, OnChangeEnum option = OnChangeEnum.Timestamp | OnChangeEnum.Value, long delay = 0)
        {
            // Returns null when the list call gives null or an empty result.
            var r = Get(new List<string>() { tag }, option, delay);
            if (r != null && r.Any())
                return r.First();
            return null;
        }

        /// <summary>
        /// Get value from multiple tags.
        /// </summary>
        /// <param name="tags">List of String</param>
        /// <param name="option">OnChangeEnum</param>
        /// <param name="delay">Long</param>
        /// <returns>List of TagData</returns>
        public List<TagData> Get(List<string> tags, OnChangeEnum option = OnChangeEnum.Timestamp | OnChangeEnum.Value, long delay = 0)
        {
            // Returns null, not an empty list, when there is no connector or the instance is
            // stopped.
            if (connector != null && !stopped)
                return connector.Get(tags, option, delay);
            return null;
        }

        /// <summary>
        /// Set value to a single tag.
        /// </summary>
        /// <param name="val">TagData</param>
        /// <param name="options">SetOption</param>
        public void Set(TagData val, SetOption options = null)
        {
            Set(new List<TagData>() { val }, options);
        }

        /// <summary>
        /// Set value to multiple tags.
        /// </summary>
        /// <param name="vals">List of TagData</param>
        /// <param name="options">SetOption</param>
        public void Set(List<TagData> vals, SetOption options = null)
        {
            // Size checks only log a warning; the values are still sent.
            foreach (var data in vals)
                check_payload_length(data.Value.ToString());

            if (connector != null && !stopped)
                connector.Set(vals, options);
        }

        private void check_payload_length(String payload)
        {
            // Counts two bytes per character, so 268435456 bytes (256 MB) is passed at just over
            // 134 million characters.
            var payload_size = payload.ToString().Length * 2;      // utf8 double length
            if (payload_size > 268435456)
            {
                this.status.LogWarning($"payload exceed limit 256MB, payload size {payload_size}");
            }

        }

        /// <summary>
        /// Remove topics from the system level.
        /// </summary>
        /// <param name="tags">List of String</param>
        public void Remove(List<string> tags)
        {
            if (connector != null && !stopped)
                connector.Remove(tags);
        }

        /// <summary>
        /// Runs on each timer tick with the expiry time as its state. At or past expiry it stops
        /// once; under one minute left it warns in seconds; up to ten minutes left it warns as
        /// m:ss; further away it stays silent.
        /// </summary>
        private async void StopCallback(object exitTime)
        {
            DateTime closetime = (DateTime)exitTime;
            var offset = closetime.Subtract(DateTime.Now);
            if ((int)offset.TotalSeconds <= 0)
            {
                if (stopped == false)
                {
                    // Set before the await so a tick arriving during the delay does not run the
                    // stop sequence twice.
                    stopped = true;
                    EmitTag("$sys.license.state.warning", "System stopped.");
                    // give 1 second second to delivery tag to Admin-Console.
                    await Task.Delay(1000);
                    {
                        // publish onfail message to LWT topic
                        connector?.PublishOnfail();
                        // The stop command goes out as a tag after the failure message is
                        // published, so the caller decides how to shut down.
                        EmitTag("$sys.license.stop", Command.Stop);
                    }


                    // The countdown is disposed once stopped, so ticks stop after expiry.
                    if (licenseExpireTimer != null)
                    {
                        licenseExpireTimer.Dispose();
                        licenseExpireTimer = null;
                    }
                }
            }
            else if (offset.TotalMinutes < 1)
            {
                EmitTag("$sys.license.state.warning", $"System will shutdown in {(int)offset.TotalSeconds} seconds.");
            }

            else if (offset.TotalMinutes <= 10)
            {
                EmitTag("$sys.license.state.warning", $"System will shutdown in {offset.ToString("m\\:ss")} minutes.");
            }
        }

        /// <summary>
        /// Connect tags manager (MQTT broker) using MQTT protocol.
        /// </summary>
        /// <param name="option">ConnectorOption</param>
        /// <param name="cbData">OnChange</param>
        /// <param name="cbConnect">OnConnect</param>
        /// <param name="cbSubscribe">OnSubscribed</param>
        /// <returns>Task of Boolean</returns>
        public async Task<Boolean> Connect(ConnectorOption option, OnChange cbData, OnConnect cbConnect, OnSubscribed cbSubscribe = null)
        {
            // Only one connection per instance is allowed; Disconnect clears the connector so
            // Connect can run again.
            if (connector != null)
                throw new InvalidOperationException("Server already connected. Disconnect before reconnect.");
            if (option == null)
                throw new ArgumentNullException("Option is required.");
            if (string.IsNullOrWhiteSpace(option.configFile))
                throw new ArgumentNullException("option.configFile", "Config file path is required.");
            if (string.IsNullOrWhiteSpace(option.projectName))
                option.projectName = "$untitled";



            this.cbData = cbData;
            this.cbConnect = cbConnect;
            configFile = option.configFile;
            nameProject = option.projectName;
            nameServer = option.server;

            // Projects named "$editor" and options marked licenseFree skip the license check and
            // the expiry timer entirely.
            if (nameProject != "$editor" && !option.licenseFree)
            {
                if (!licenseChecked)
                {
                    licenseChecked = true;
                    // On any other OS the license stays null, so no license token or timer is
                    // produced.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ||
                        RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                        license = License.FromFile(configFile, nameProject);
                    ApplyLicenseClamp();
                }

                // A license read by an earlier instance is still emitted here, unless
                // systemStoppedFired already blocks it.
                if (license != null)
                    this.EmitLicenseToken(license);
            }

            // Clears a stop left over from an earlier expiry so the new connector accepts calls.
            stopped = false;
            connector = new MqttConnector();
            // The broker's callbacks are routed through OnData and HandleConnect, not handed to
            // the caller directly.
            return await connector.Connect(option, new OnChange(OnData), new OnConnect(HandleConnect), cbSubscribe);
        }

        /// <summary>
        /// Handle receive data.
        /// </summary>
        /// <param name="data">List of TagData</param>
        /// <param name="topicSrc">String</param>
        /// <param name="topicDst">String</param>
        public void OnData(List<TagData> data, string topicSrc, string topicDst)
        {

            // filter out $sys.connected tag if it exist
            var sysconn = data.FirstOrDefault(d => d.Name == "$sys.connected");
            // Only the first "$sys.connected" entry is removed, and it is removed from the list
            // passed in.
            if (sysconn != null)
            {
                data.Remove(sysconn);
            }

            // When only that entry arrived, the caller's callback is not invoked at all.
            if (data.Any())
            {
                cbData?.Invoke(data, topicSrc, topicDst);
            }
        }

        private void HandleConnect(ConnectionState state, string msg)
        {
            cbConnect?.Invoke(state, msg);
        }

        /// <summary>
        /// Disconnect tags manager.
        /// </summary>
        /// <returns>Task</returns>
        public async Task Disconnect()
        {
            // Safe to call twice; the second call finds no connector and does nothing.
            if (connector != null)
            {
                await connector.Disconnect();
                connector = null;
            }
        }

    }

    /// <summary>
    /// One tag value with its timestamp, where Name holds only the last path segment and Topic
    /// holds the rest.
    /// </summary>
    public class TagData
    {

        private string name;
        private DateTime timestamp;
        private object value;

        private string src;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public DateTime Timestamp
        {
            get { return timestamp; }
            set { timestamp = value; }
        }

        public object Value
        {
            get { return value; }
            set { this.value = value; }
        }


        public string Topic
        {
            get { return src; }
            set { src = value; }
        }

        public TagData(string _name, DateTime _timestamp, object _value)
        {

            // Example: "line1/motor/speed" gives Name "speed" and Topic "line1/motor"; "/speed"
            // has its slash at index 0, so Name stays "/speed" and Topic is "".
            var lastIndexOf = _name.LastIndexOf('/');
            Name = ((lastIndexOf > 0) ? _name.Substring(lastIndexOf + 1) : _name);
            Timestamp = _timestamp;
            Value = _value;
            Topic = lastIndexOf > 0 ? _name.Substring(0, lastIndexOf) : "";
        }
        /// <summary>
        /// Checks the timestamp first, then the value with a tolerance of 0, which needs the same
        /// type and the same text; with neither flag set it returns true.
        /// </summary>
        public Boolean Equals(TagData src, OnChangeEnum type)
        {
            bool ret = true;

            bool compTimestamp = (type & OnChangeEnum.Timestamp) == (OnChangeEnum.Timestamp);
            bool compValue = (type & OnChangeEnum.Value) == (OnChangeEnum.Value);

            if (compTimestamp)
                ret = Equals(src, CompareEnum.Timestamp, 0);
            if (compValue && ret)
                ret = Equals(src, CompareEnum.Value, 0);
            return ret;
        }
        /// <summary>
        /// Names must match for every compare type. The timestamp is compared only for Timestamp;
        /// values only for Value and Percent.
        /// </summary>
        public Boolean Equals(TagData src, CompareEnum type, object val)
        {
            if (src == null)
                return false;

            if (Name != src.Name)
                return false;

            if (type == CompareEnum.Timestamp && Timestamp != src.Timestamp)
                return false;
            if (type == CompareEnum.Value || type == CompareEnum.Percent)
            {
                // A null tolerance makes any Value or Percent comparison unequal.
                if (Object.Equals(val, null))
                    return false;

                // With one value null they are equal only when both are null.
                if (Value == null || src.Value == null)
                    return Value == src.Value;

                // A tolerance whose text is "0" means an exact match: same runtime type and same
                // string form, so int 5 and long 5 differ.
                if (val.ToString().Equals("0"))
                {
                    if (!Value.GetType().Equals(src.Value.GetType()))
                        return false;

                    if (!Value.ToString().Equals(src.Value.ToString()))
                        return false;
                }
                else if (IsNumeric(Value) && IsNumeric(src.Value) && IsNumeric(val))
                {
                    Double value0 = Convert.ToDouble(Value);
                    Double value1 = Convert.ToDouble(src.Value);
                    Double targetValue0 = Math.Abs(Convert.ToDouble(val));

                    if (type == CompareEnum.Value)
                    {
                        // Absolute tolerance, for example 10 and 10.4 with tolerance 0.5 differ by
                        // 0.4 and count as equal.
                        if (Math.Abs(value1 - value0) > targetValue0)
                            return false;
                    }
                    else if (type == CompareEnum.Percent)
                    {
                        // A zero base value cannot give a ratio, so only an exact match counts.
                        if (0 == value0)
                        {
                            return value1 == value0;
                        }
                        // Relative tolerance in percent, for example 200 and 210 with tolerance 5
                        // give 0.05, which is not above 0.05, so they count as equal.
                        if (Math.Abs((value1 - value0) / value0) > targetValue0 / 100.0)
                            return false;


                    }
                }
                else if (!Value.ToString().Equals(src.Value.ToString()))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Counts every primitive type except bool and char as numeric, plus decimal; IntPtr and
        /// UIntPtr count as numeric too.
        /// </summary>
        private Boolean IsNumeric(Object val)
        {
            if (Object.Equals(val, null))
                return false;

            System.Type type = val.GetType();
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsPrimitive) return (type != typeof(bool) && type != typeof(char));
            return type == typeof(decimal);
        }
        public VarEnum DataType { get { return TypeToVarEnum(Value); } }
        public Boolean IsNumber { get { return IsNumeric(Value); } }

        /// <summary>
        /// A null value maps to VT_NULL; any type not listed below, such as sbyte or float arrays,
        /// maps to VT_EMPTY.
        /// </summary>
        private static VarEnum TypeToVarEnum(object val)
        {
            Type type = val?.GetType();
            if (type == null)
                return VarEnum.VT_NULL;
            return TypeToVarEnum(type);
        }
        private static VarEnum TypeToVarEnum(Type type)
        {
            if (type == typeof(Int16))
                return VarEnum.VT_I2;
            if (type == typeof(Int32))
                return VarEnum.VT_I4;
            if (type == typeof(Single))
                return VarEnum.VT_R4;
            if (type == typeof(Double))
                return VarEnum.VT_R8;
            if (type == typeof(DateTime))
                return VarEnum.VT_DATE;
            if (type == typeof(string))
                return VarEnum.VT_BSTR;
            if (type == typeof(Boolean))
                return VarEnum.VT_BOOL;
            if (type == typeof(decimal))
                return VarEnum.VT_DECIMAL;
            // char is reported as VT_I1 even though IsNumeric does not count it as a number.
            if (type == typeof(char))
                return VarEnum.VT_I1;
            if (type == typeof(byte))
                return VarEnum.VT_UI1;
            if (type == typeof(UInt16))
                return VarEnum.VT_UI2;
            if (type == typeof(UInt32))
                return VarEnum.VT_UI4;
            if (type == typeof(Int64))
                return VarEnum.VT_I8;
            if (type == typeof(UInt64))
                return VarEnum.VT_UI8;
            if (type == typeof(IntPtr))
                return VarEnum.VT_PTR;
            if (type == typeof(UIntPtr))
                return VarEnum.VT_PTR;
            return VarEnum.VT_EMPTY;
        }

    }


}
