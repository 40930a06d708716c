/*
 * Builds license data objects and a hardware fingerprint that ties a license to a machine.
 * HardwareInfo.Collect reads disk, BIOS, CPU and device identifiers, through WMI queries on
 * Windows or shell commands on Linux and macOS. Compare checks one fingerprint against another,
 * using a bit mask to choose which components count. A failed WMI query sets a static flag shared
 * by every instance, and while that flag is set Compare skips the component checks.
 * LicenseKey.Matches checks a KeyData against a key's id and registration, and DeviceEntry.Parse
 * splits a two-part comma string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORDEVAN;

namespace Licensing
{
    class Activation
    {
        private string key;
        private DateTime? expiredDate; // nullable DateTime
        private string note;

        public string Key
        {
            get { return key; }
            set { key = value; }
        }

        public DateTime? ExpiredDate
        {
            get { return expiredDate; }
            set { expiredDate = value; }
        }

        public string Note
        {
            get { return note; }
            set { note = value; }
        }
    }

    /// <summary>
    /// Groups a key's id and RegisterInfo with its sync mode, registration code and activation
    /// list; only KeyId and Reg are used by Matches.
    /// </summary>
    class LicenseKey
    {
        private SyncMode mode;
        private RegisterInfo reg;
        private string keyId;
        private string registrationCode;
        private List<Activation> activations;

        public SyncMode Mode
        {
            get { return mode; }
            set { mode = value; }
        }

        public RegisterInfo Reg
        {
            get { return reg; }
            set { reg = value; }
        }

        public string KeyId
        {
            get { return keyId; }
            set { keyId = value; }
        }

        public string RegistrationCode
        {
            get { return registrationCode; }
            set { registrationCode = value; }
        }

        public List<Activation> Activations
        {
            get { return activations; }
            set { activations = value; }
        }

        /// <summary>
        /// Returns true only when srckey.id equals KeyId by ordinal string comparison and
        /// srckey.reg equals Reg through RegisterInfo.Equals; a null srckey or a null srckey.reg
        /// gives false before either field is read.
        /// </summary>
        public bool Matches(KeyData srckey)
        {
            if (srckey == null || srckey.reg == null) return false;

            if (srckey.id != this.KeyId || !srckey.reg.Equals(this.Reg)) return false;
            return true;
        }
    }

    class DeviceEntry
    {
        private string partA;
        private string partB;
        private bool completed;

        public string PartA
        {
            get { return partA; }
            set { partA = value; }
        }

        public string PartB
        {
            get { return partB; }
            set { partB = value; }
        }

        public bool Completed
        {
            get { return completed; }
            set { completed = value; }
        }

        /// <summary>
        /// Builds an entry from exactly two comma-separated parts: "A1,B2" gives PartA "A1", PartB
        /// "B2" and Completed false. Null or whitespace input, a single part such as "A1", or three
        /// parts such as "A,B,C" return null. Parts are not trimmed, so "A, B" keeps the leading
        /// space in PartB, and "," yields two empty parts.
        /// </summary>
        public static DeviceEntry Parse(string codestr)
        {
            if (!string.IsNullOrWhiteSpace(codestr))
            {
                string[] arr = codestr.Split(',');
                if (arr.Length == 2)
                {
                    DeviceEntry keyConfig = new DeviceEntry();
                    keyConfig.PartA = arr[0];
                    keyConfig.PartB = arr[1];
                    keyConfig.Completed = false;
                    return keyConfig;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Plain container for a named device with model and vendor, one main entry and two lists of
    /// entries; it has no behaviour of its own.
    /// </summary>
    class ComponentSet
    {
        private DeviceEntry entry;
        private string name;
        private string model;
        private string vendor;
        private List<DeviceEntry> items;
        private List<DeviceEntry> extras;

        public DeviceEntry Entry
        {
            get { return entry; }
            set { entry = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Model
        {
            get { return model; }
            set { model = value; }
        }

        public string Vendor
        {
            get { return vendor; }
            set { vendor = value; }
        }

        public List<DeviceEntry> Items
        {
            get { return items; }
            set { items = value; }
        }

        public List<DeviceEntry> Extras
        {
            get { return extras; }
            set { extras = value; }
        }
    }

    /// <summary>
    /// Machine fingerprint made of seven strings; which values fill each slot depends on the
    /// platform branch taken in Collect.
    /// </summary>
    class HardwareInfo
    {
        private string hardDisk;
        private string hardDiskID;
        private string BIOS;
        private string BIOSID;
        private string CPU;
        private string CPUID;
        private string deviceID;

        public string HardDisk
        {
            get { return hardDisk; }
            set { hardDisk = value; }
        }

        public string HardDiskID
        {
            get { return hardDiskID; }
            set { hardDiskID = value; }
        }

        public string Bios
        {
            get { return BIOS; }
            set { BIOS = value; }
        }

        public string BiosId
        {
            get { return BIOSID; }
            set { BIOSID = value; }
        }

        public string Cpu
        {
            get { return CPU; }
            set { CPU = value; }
        }

        public string CpuId
        {
            get { return CPUID; }
            set { CPUID = value; }
        }

        public string DeviceId
        {
            get { return deviceID; }
            set { deviceID = value; }
        }

        #region "private static function"
        /// <summary>
        /// Static, so one failed WMI query during any Collect affects Compare on every instance;
        /// within this class only GetValuesFromWQuery writes it, and only to set it true.
        /// </summary>
        private static bool _isFailed = false;

        public static bool IsFailed
        {
            get { return _isFailed; }
            set { _isFailed = value; }
        }
        #endregion

        #region "Public function"
        /// <summary>
        /// Returns false with a reason in three cases: srcObj is null, no recognised bit is set in
        /// otype, or every selected component differs. One matching component is enough for true.
        /// While _isFailed is set, the checks are skipped and true is returned with an empty
        /// reason.
        /// </summary>
        public bool Compare(HardwareInfo srcObj, long otype, out string reason)
        {
            bool res = true;
            reason = "";
            // Bit 2 selects the disk, 4 the BIOS, 8 the CPU and 16 the device id; bit 1 and higher
            // bits are ignored. For otype 6 the disk and BIOS are checked, while otype 1 selects
            // nothing and takes the invalid-type branch.
            bool comparehd = (otype & 2L) > 0;
            bool comparebios = (otype & 4L) > 0;
            bool comparecpu = (otype & 8L) > 0;
            bool comparedeviceid = (otype & 16L) > 0;
            if (srcObj == null)
            {
                res = false;
                reason = "Hardware license data is invalid.";
            }
            else if (!HardwareInfo._isFailed)
            {
                if (!comparehd && !comparebios && !comparecpu && !comparedeviceid)
                {
                    res = false;
                    reason = "Hardware license data comparison type is invalid.";
                }
                else
                {
                    int match = 0;

                    List<string> list = new List<string>();

                    // A component matches only if both of its strings are equal (the device id has
                    // just one), compared ordinally and case-sensitively.
                    if (comparehd)
                    {
                        if (this.HardDisk != srcObj.HardDisk || this.HardDiskID != srcObj.HardDiskID)
                            list.Add("harddisk");
                        else match++;
                    }
                    if (comparebios)
                    {
                        if (this.Bios != srcObj.Bios || this.BiosId != srcObj.BiosId)
                            list.Add("BIOS");
                        else match++;
                    }
                    if (comparecpu)
                    {
                        if (this.Cpu != srcObj.Cpu || this.CpuId != srcObj.CpuId)
                            list.Add("CPU");
                        else match++;
                    }
                    if (comparedeviceid)
                    {
                        if (this.DeviceId != srcObj.DeviceId)
                            list.Add("device ID");
                        else match++;
                    }

                    // With otype 6, a differing disk plus a matching BIOS gives match 1 and true;
                    // if both differ, match stays 0 and the reason reads "Hardware details
                    // (harddisk, BIOS) not match.".
                    if(match == 0 && list.Any())
                    {
                        res = false;
                        reason = "Hardware details (" + string.Join(", ", list) + ") not match.";
                    }
                }
            }
            return res;
        }
        #endregion

        #region "Static function"

        #region "Win32 function"
        /// <summary>
        /// Returns a new fingerprint for the current machine, or null when the platform is neither
        /// Windows (as reported by Common.IsWindows) nor Linux or macOS.
        /// </summary>
        public static HardwareInfo Collect()
        {
            HardwareInfo res = null;
            if (Common.IsWindows())
            {
                string curHDSerial = string.Empty;
                string curHDModel = string.Empty;
                string curBIOSSerial = string.Empty;
                string curBIOSVersion = string.Empty;
                string curCPUModel = string.Empty;
                string curCPUSerial = string.Empty;
                string curProductUUID = string.Empty;
                try
                {
                    // Each query handles its own failure by leaving both outputs empty and setting
                    // _isFailed, so the later queries still run and the fingerprint is built with
                    // blanks.
                    GetValuesFromWQuery("Win32_Processor", "Name", "ProcessorId", out curCPUModel, out curCPUSerial);
                    // Only the UUID is kept, as DeviceId; the IdentifyingNumber output is
                    // discarded.
                    GetValuesFromWQuery("Win32_ComputerSystemProduct", "UUID", "IdentifyingNumber", out curProductUUID, out _);
                    // With several disks the values come back comma-joined in WMI order, e.g.
                    // "ModelA,ModelB", so adding or removing a disk changes the fingerprint.
                    GetValuesFromWQuery("Win32_DiskDrive", "Model", "SerialNumber", out curHDModel, out curHDSerial);
                    GetValuesFromWQuery("Win32_BIOS", "BIOSVersion", "SerialNumber", out curBIOSVersion, out curBIOSSerial);
                }
                catch (System.Exception)
                {
                }

                // Control characters are stripped from every value before storing, so stray
                // newlines or nulls in WMI strings do not affect Compare.
                HardwareInfo hardwareInfo = new HardwareInfo();
                hardwareInfo.HardDisk = normalizeString(curHDModel);
                hardwareInfo.HardDiskID = normalizeString(curHDSerial);
                hardwareInfo.Bios = normalizeString(curBIOSVersion);
                hardwareInfo.BiosId = normalizeString(curBIOSSerial);
                hardwareInfo.Cpu = normalizeString(curCPUModel);
                hardwareInfo.CpuId = normalizeString(curCPUSerial);
                hardwareInfo.DeviceId = normalizeString(curProductUUID);
                res = hardwareInfo;
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux) || System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                // serial of the disk holding the current directory
                string HDSerial = LinuxProcess.ReadCommand(@"df . | tail -1 | awk {'print $1'} | (read name; udevadm info --query=all --name=$name) | grep ID_SERIAL= | awk '{print substr($0,14)}'").Result;
                // uses the uuid, rather than serial, since it's unique
                string HDModel = LinuxProcess.ReadCommand(@"df . | tail -1 | awk {'print $1'} | (read name; udevadm info --query=all --name=$name) | grep 'S: disk/by-uuid/' | awk '{print substr($0,17)}'").Result;
                // Like the two commands above, .Result waits synchronously for the output; these
                // three values are stored as returned, without normalizeString.
                string deviceData = LinuxProcess.ReadCommand(@"cat /var/lib/dbus/machine-id").Result; // dbus ID

                // HardDisk receives the ID_SERIAL output and HardDiskID the by-uuid output, both
                // for the filesystem holding the current directory.
                HardwareInfo hardwareInfo = new HardwareInfo();
                hardwareInfo.HardDisk = HDSerial;
                hardwareInfo.HardDiskID = HDModel;
                // The BIOS and CPU slots hold the fixed text "NA", so Compare between two
                // fingerprints from this branch always matches on bits 4 and 8.
                hardwareInfo.Bios = "NA";
                hardwareInfo.BiosId = "NA";
                hardwareInfo.Cpu = "NA";
                hardwareInfo.CpuId = "NA";
                hardwareInfo.DeviceId = deviceData;
                res = hardwareInfo;
            }

            return res;
        }
        #endregion

        #region "Private static function"

        /// <summary>
        /// Runs SELECT * on the WMI class named by queryStr. For each returned object it collects
        /// getKeyField into the first output and gsetKeyField into the second, and joins each list
        /// with commas. A first field holding an array is joined with spaces first.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private static void GetValuesFromWQuery(string queryStr, string getKeyField, string gsetKeyField, out string getKeyValueList, out string getKeyValueList2)
        {
            try
            {
                string query = "SELECT * from " + queryStr;
                using (System.Management.ManagementObjectSearcher finder = new System.Management.ManagementObjectSearcher(query))
                {
                    List<string> keyValueList = new List<string>();
                    List<string> keyValueList2 = new List<string>();
                    foreach (System.Management.ManagementBaseObject mobject in finder.Get())
                    {
                        var getKeyField_value = mobject[getKeyField];
                        if (getKeyField_value is System.Array)
                        {
                            // e.g. get the model of CPU by concatenating all the values in an array into a string
                            keyValueList.Add(String.Join(" ", (string[])getKeyField_value));
                        }
                        else
                        {
                            keyValueList.Add(mobject[getKeyField].ToString());
                        }
                        // A null property value throws here, which reaches the catch below and
                        // discards both lists, including values already read.
                        keyValueList2.Add(mobject[gsetKeyField].ToString());
                    }
                    getKeyValueList = String.Join<string>(',', keyValueList);
                    getKeyValueList2 = String.Join<string>(',', keyValueList2);
                }
            }
            catch (System.Exception)
            {
                // Any failure empties both outputs and raises the shared _isFailed flag, which
                // later makes Compare skip hardware checks.
                Console.WriteLine("Failed to find " + queryStr);
                getKeyValueList = "";
                getKeyValueList2 = "";
                _isFailed = true;
            }
        }

        /// <summary>
        /// Removes every control character, so "ABC\r\n" becomes "ABC"; ordinary whitespace such as
        /// spaces is kept.
        /// </summary>
        private static string normalizeString(string getStr)
        {
            return String.Join<char>("", from ch in getStr
                                         where !Char.IsControl(ch)
                                         select ch);
        }
        #endregion
        #endregion
    }
}
