/*
 * Wraps an MqttConnector as a tag read/write client and layers a license session on top of it that
 * all Tag instances share. Connect validates the options and reads the license from the config
 * file only once for every instance. It clamps the license expiry to any inherited expiry and arms
 * a shared timer that counts down and finally publishes a stop command. Incoming data goes through
 * OnData, which strips the connection status tag before calling the caller's callback, and license
 * notices reuse that callback as synthetic tags. Register, Get, Set and the other tag calls
 * forward to the connector only while it is connected and not expired.
 */
using DasMulli.Win32.ServiceUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace TORDEVAN
{
    public class Tag
    {
        /// <summary>
        /// Used only for the payload size warning in CheckPayloadLimit, so it must be assigned
        /// before a payload that large reaches Set.
        /// </summary>
        public Status status = null;

        /// <summary>
        /// Caller callbacks stored by Connect. The connector is given the wrappers OnData and
        /// OnConnect instead, so these are invoked from those wrappers and from SetLicenseInfo.
        /// </summary>
        private OnChange cbfnData = null;
        private OnConnect cbfnConnect = null;
        /// <summary>
        /// Set by the expiry timer once the license has run out. While it is true, every tag call
        /// below does nothing and Get returns null. Connect clears it again.
        /// </summary>
        private bool expired = false;
        /// <summary>
        /// Static, so all Tag instances share it: the license file is read only on the first
        /// licensed Connect, even if that read yields nothing.
        /// </summary>
        private static bool licenseChecked = false;
        private static LicenseInfo licenseInfo = null;
        /// <summary>
        /// Takes effect only if InheritLicenseExpire sets it before the first licensed Connect,
        /// because ApplyInheritedExpireTime runs only together with that single license read.
        /// </summary>
        private static DateTime? inheritedExpireTime = null;
        private static System.Threading.Timer licenseTimer = null;
        /// <summary>
        /// Lets only the first instance that reaches LicenseChecks publish notices and start the
        /// timer, until ResetLicenseSession clears it.
        /// </summary>
        private static bool licenseArmed = false;
        private string projectName;
        private string server;

        public string ProjectName => projectName;

        private string configFile = "";

        public Tag()
        {
        }

        public MqttConnector connector { get; private set; }

        /// <summary>
        /// Throws if a connector already exists, so Disconnect must come first. A blank project
        /// name is replaced with $untitled on the caller's own option object.
        /// </summary>
        public async Task<bool> Connect(ConnectorOption option, OnChange cbData, OnConnect cbConnect, OnSubscribed cbSubscribe = null)
        {
            if (connector != null)
            {
                throw new InvalidOperationException("Server already connected. Disconnect before reconnect.");
            }

            if (option == null)
            {
                throw new ArgumentNullException("Option is required.");
            }
            if (string.IsNullOrWhiteSpace(option.configFile))
            {
                throw new ArgumentNullException("option.configFile", "Config file path is required.");
            }
            if (string.IsNullOrWhiteSpace(option.projectName))
            {
                option.projectName = "$untitled";
            }

            cbfnData = cbData;
            cbfnConnect = cbConnect;
            configFile = option.configFile;

            projectName = option.projectName;
            server = option.server;

            // The $editor project and the licenseFree option skip all license handling. On
            // platforms other than Windows and Linux the file is never read, licenseInfo stays
            // null and no checks run.
            if (projectName != "$editor" && !option.licenseFree)
            {
                if (!licenseChecked)
                {
                    licenseChecked = true;
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        licenseInfo = License.FromFile(configFile, projectName);
                    }
                    ApplyInheritedExpireTime();
                }
                if (licenseInfo != null)
                {
                    LicenseChecks(licenseInfo);
                }
            }
            // Cleared before the new connector is created so that a reconnect after expiry accepts
            // tag calls again.
            expired = false;

            connector = new MqttConnector();
            // The connector reports through this instance's wrappers, which filter data and then
            // call the stored callbacks.
            return await connector.Connect(option, OnData, OnConnect, cbSubscribe);
        }
        /// <summary>
        /// Removes the first entry named $sys.connected from the list it was given, which changes
        /// the caller's list. It invokes the data callback only if any entries remain.
        /// </summary>
        public void OnData(List<TagData> data, string topicSrc, string topicDst)
        {
            TagData license = data.FirstOrDefault(x => x.Name == "$sys.connected");
            if (license != null)
            {
                data.Remove(license);
            }
            if (data.Any())
            {
                cbfnData?.Invoke(data, topicSrc, topicDst);
            }
        }
        private void OnConnect(ConnectionState state, string server)
        {
            cbfnConnect?.Invoke(state, server);
        }

        /// <summary>
        /// Does nothing when not connected. Clearing the connector after the await lets Connect be
        /// called again. The shared license timer is not touched here.
        /// </summary>
        public async Task Disconnect()
        {
            if (connector == null)
            {
                return;
            }

            await connector.Disconnect();
            connector = null;
        }

        /// <summary>
        /// Publishes the license object and a state message as synthetic tags. When the license has
        /// an expiry, it replaces any running timer with a new one.
        /// </summary>
        private void LicenseChecks(LicenseInfo lic)
        {
            if (licenseArmed)
            {
                return;
            }
            licenseArmed = true;

            SetLicenseInfo("$sys.license", lic);
            // A registered license reports its reason as success. Other types report a warning,
            // and a nonempty reason on any type other than DEMO gets the two-hour note appended.
            if (lic.type != LicenseType.REGISTERED)
            {
                var reason = lic.reason;
                if (!string.IsNullOrWhiteSpace(reason) && lic.type != LicenseType.DEMO)
                {
                    reason = reason + "\nThe system is fully functional before authorization, but only run for 2 hours every time it is started.";
                }
                SetLicenseInfo("$sys.license.state.warning", reason);
            }
            else
            {
                SetLicenseInfo("$sys.license.state.success", lic.reason);
            }

            if (lic.expireTime.HasValue)
            {
                if (licenseTimer != null)
                {
                    licenseTimer.Dispose();
                    licenseTimer = null;
                }

                Task.Delay(1000);
                SetLicenseInfo("$sys.license.state.warning", $"System will shutdown after {lic.expireTime.Value:yyyy-MM-dd HH:mm:ss}.");
                // Start offset that aligns ticks to seconds 0, 15, 30 and 45 of the minute. At
                // second 7, (60 - 7) % 15 = 8, so the first tick lands at second 15; at second 0
                // the offset is 0 and the timer fires at once.
                int delay = (60 - DateTime.Now.Second) % 15;
                // The expiry time is passed as the timer state, and every 15-second tick compares
                // it with the current time.
                licenseTimer = new System.Threading.Timer(async (state) =>
                {
                    DateTime date = (DateTime)state;
                    TimeSpan ts = date.Subtract(DateTime.Now);
                    // Past expiry, the expired flag of the instance that armed the timer makes
                    // this branch run once. It announces the stop, waits a second, asks the
                    // connector to publish its failure message, sends the stop command tag and
                    // disposes the timer, after which that instance blocks all tag calls.
                    if ((int)(ts.TotalSeconds) <= 0)
                    {
                        if (expired)
                        {
                            return;
                        }
                        expired = true;
                        SetLicenseInfo("$sys.license.state.warning", "System stopped.");
                        await Task.Delay(1000);
                        connector?.PublishOnfail();
                        SetLicenseInfo("$sys.license.stop", Command.Stop);
                        licenseTimer?.Dispose();
                        licenseTimer = null;
                    }
                    else if (ts.TotalMinutes < 1)
                    {
                        // In the last minute the warning counts whole seconds; 42.7 s left gives
                        // 42 seconds.
                        SetLicenseInfo("$sys.license.state.warning", $"System will shutdown in {(int)ts.TotalSeconds} seconds.");
                    }
                    else if (ts.TotalMinutes <= 10)
                    {
                        // Between one and ten minutes left, the format m:ss is used, so 4 min 5 s
                        // gives 4:05. With more than ten minutes left a tick publishes nothing.
                        SetLicenseInfo("$sys.license.state.warning", "System will shutdown in " + ts.ToString(@"m\:ss") + " minutes.");
                    }
                }, lic.expireTime.Value, delay * 1000, 1000 * 15);
            }
        }
        /// <summary>
        /// Wraps one value as a tag with the current UTC time and empty source and destination
        /// topics, then passes it to the data callback. Any exception from the callback is
        /// swallowed, so license notices never break Connect or the timer.
        /// </summary>
        private void SetLicenseInfo(string tag, object val)
        {
            try
            {
                cbfnData?.Invoke(new List<TagData> { new TagData(tag, DateTime.UtcNow, val) }, string.Empty, string.Empty);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Lets the next licensed Connect publish notices and arm the timer again. The license
        /// already read stays cached because licenseChecked is left set.
        /// </summary>
        public static void ResetLicenseSession()
        {
            licenseArmed = false;
            if (licenseTimer != null)
            {
                licenseTimer.Dispose();
                licenseTimer = null;
            }
        }

        /// <summary>
        /// Expiry of the cached license in ticks, or null when there is no license or no expiry.
        /// InheritLicenseExpire accepts this value.
        /// </summary>
        public static long? LicenseExpireTicks => licenseInfo?.expireTime?.Ticks;

        /// <summary>
        /// Ticks of zero or less are ignored and leave any earlier inherited value in place.
        /// </summary>
        public static void InheritLicenseExpire(long ticks)
        {
            if (ticks > 0)
            {
                inheritedExpireTime = new DateTime(ticks);
            }
        }

        /// <summary>
        /// Returns the earlier of the two times, but returns the computed value whenever either is
        /// missing, so an inherited time alone never adds an expiry. Computed 12:00 and inherited
        /// 10:00 give 10:00; a null computed value gives null.
        /// </summary>
        public static DateTime? ClampExpireTime(DateTime? computed, DateTime? inherited)
        {
            if (!computed.HasValue || !inherited.HasValue)
            {
                return computed;
            }
            if (inherited.Value < computed.Value)
            {
                return inherited;
            }
            return computed;
        }

        private static void ApplyInheritedExpireTime()
        {
            if (licenseInfo != null)
            {
                licenseInfo.expireTime = ClampExpireTime(licenseInfo.expireTime, inheritedExpireTime);
            }
        }

        public void Register(string tag, OnChangeEnum option)
        {
            Register(new List<string>() { tag }, option);
        }

        /// <summary>
        /// Forwards only while connected and not expired; otherwise the call is dropped without an
        /// error. Unregister, UnregisterAll and Remove follow the same rule.
        /// </summary>
        public void Register(List<string> tag, OnChangeEnum option)
        {
            if (connector != null && !expired)
            {
                connector.Register(tag, option, null);
            }
        }

        public void Unregister(List<string> tag)
        {
            if (connector != null && !expired)
            {
                connector.Unregister(tag);
            }
        }

        public void UnregisterAll()
        {
            if (connector != null && !expired)
            {
                connector.UnregisterAll();
            }
        }

        /// <summary>
        /// Returns the first entry of the list lookup, or null when nothing came back, the client
        /// is disconnected or the license has expired.
        /// </summary>
        public TagData Get(string tag, OnChangeEnum option = OnChangeEnum.Timestamp | OnChangeEnum.Value, long delay = 0)
        {
            List<TagData> data = Get(new List<string>() { tag }, option, delay);
            if (data != null && data.Any())
            {
                return data.First();
            }
            return null;
        }

        public List<TagData> Get(List<string> tags, OnChangeEnum option = OnChangeEnum.Timestamp | OnChangeEnum.Value, long delay = 0)
        {
            if (connector != null && !expired)
            {
                return connector.Get(tags, option, delay);
            }
            return null;
        }

        public void Set(TagData val, SetOption options = null)
        {
            Set(new List<TagData>() { val }, options);
        }

        /// <summary>
        /// Payload sizes are checked for every value before the connection guard, so the warning
        /// appears even when the write itself is dropped. A null value counts as empty.
        /// </summary>
        public void Set(List<TagData> vals, TORDEVAN.SetOption options = null)
        {
            foreach (var pair in vals)
            {
                CheckPayloadLimit(pair.Value?.ToString() ?? "");
            }
            if (connector != null && !expired)
            {
                connector.Set(vals, options);
            }
        }

        /// <summary>
        /// Estimates the size at two bytes per UTF-16 character and only logs a warning above 256
        /// MB, never blocking the write. For example, 150,000,000 characters give 300,000,000
        /// bytes, which exceeds 268,435,456 and warns.
        /// </summary>
        private void CheckPayloadLimit(string payload)
        {
            int size = payload.ToString().Length * 2;
            const long limit = 256 * 1024 * 1024;
            if (size > limit)
            {
                status.LogWarning($"payload exceed limit 256MB, payload size {size}");
            }
        }

        public void Remove(List<string> tags)
        {
            if (connector != null && !expired)
            {
                connector.Remove(tags);
            }
        }
    }
}
