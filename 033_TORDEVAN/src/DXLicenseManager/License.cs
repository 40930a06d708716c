// Licence check of a module: the licence (.lic) and key (.key) files found by LicenseFile, compared with the project and this machine.
using System;
using System.IO;
using IniParser.Parser;
using Newtonsoft.Json;

namespace TORDEVAN
{
    public class LicenseInfo
    {
        public LicenseType type { get; set; }
        public string reason { get; set; }
        public DateTime? expireTime { get; set; }
    }

    enum ProductEdition
    {
        UNKNOWN = -1
    }

    class RegisterInfo
    {
        public long compareType { get; set; }
        public HardwareData hardware { get; set; }

        public bool Equals(RegisterInfo reg)
        {
            return reg != null && JsonConvert.SerializeObject(this) == JsonConvert.SerializeObject(reg);
        }
    }

    class KeyData
    {
        public string id { get; set; }
        public RegisterInfo reg { get; set; }
    }

    public static class License
    {
        // the vendor's AES key and IV of the licence files are not in the repository: until they are, no licence can be read
        private static readonly string KEY = null;
        private static readonly string CHAIN = null;
        private const string TIME_FORMAT = "yyyy-MM-dd HH:mm:ss";
        private const int TRIAL_HOURS = 2;

        public static LicenseInfo FromFile(string configFile, string project)
        {
            string reason;
            DateTime? expire = null;
            try
            {
                reason = Check(new LicenseFile(configFile), project, out _, out expire);
            }
            catch (Exception ex)
            {
                reason = "License check failed. " + ex.Message;
            }
            if (reason == null)
            {
                return new LicenseInfo { type = LicenseType.REGISTERED, reason = "License is valid.", expireTime = expire };
            }
            return new LicenseInfo { type = LicenseType.UNREGISTERED, reason = reason, expireTime = DateTime.Now.AddHours(TRIAL_HOURS) };
        }

        // licensed I/O count of the folder's licence (dx.key); -1 (no limit) when there is no valid licence: the trial is fully functional
        public static int GetIOCount(string dir)
        {
            try
            {
                if (!string.IsNullOrEmpty(dir) && Check(new LicenseFile(Path.Combine(dir, "dx.key")), null, out var lic, out _) == null)
                {
                    return (int)lic.ToLong("io", -1);
                }
            }
            catch (Exception)
            {
            }
            return -1;
        }

        private static string Check(LicenseFile file, string project, out PropertyCollection lic, out DateTime? expireTime)
        {
            lic = null;
            expireTime = null;
            if (string.IsNullOrEmpty(file.unlock) || !File.Exists(file.unlock))
            {
                return "No license found.";
            }
            var licIni = Read(file.unlock);
            lic = licIni?["license"];
            if (lic == null)
            {
                return "License file is invalid.";
            }
            if (string.IsNullOrEmpty(file.key) || !File.Exists(file.key))
            {
                return "License key not found.";
            }
            var keyIni = Read(file.key);
            if (keyIni?["key"] == null)
            {
                return "License key is invalid.";
            }
            var data = new LicenseData
            {
                edition = (ProductEdition)lic.ToLong("edition", -1),
                project = lic["project"],
                reg = ToRegisterInfo(licIni["register"])
            };
            var key = new KeyData { id = keyIni["key"]["id"], reg = ToRegisterInfo(keyIni["register"]) };
            if (data.reg == null || !data.Equals(key))
            {
                return "License does not match the license key.";
            }
            if (project != null && data.project != project)
            {
                return "License is not for project " + project + ".";
            }
            if (!data.reg.hardware.Equals(FromDevice(), data.reg.compareType, out var reason))
            {
                return reason;
            }
            var expire = lic.ToDateTime("expire", TIME_FORMAT, DateTime.MaxValue);
            if (expire <= DateTime.Now)
            {
                return $"License expired at {expire:yyyy-MM-dd HH:mm:ss}.";
            }
            expireTime = expire == DateTime.MaxValue ? null : expire;
            return null;
        }

        private static IniParser.Model.IniData Read(string path)
        {
            try
            {
                var text = LicenseCore.Decrypt(File.ReadAllText(path), KEY, CHAIN);
                return string.IsNullOrWhiteSpace(text) ? null : new IniDataParser().Parse(text);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // this machine, its values trimmed as INI values are (the Linux commands end their output with a newline)
        private static HardwareData FromDevice()
        {
            var dev = HardwareData.FromDevice();
            if (dev != null)
            {
                dev.hddModel = dev.hddModel?.Trim();
                dev.hddSerial = dev.hddSerial?.Trim();
                dev.biosModel = dev.biosModel?.Trim();
                dev.biosSerial = dev.biosSerial?.Trim();
                dev.cpuModel = dev.cpuModel?.Trim();
                dev.cpuSerial = dev.cpuSerial?.Trim();
                dev.deviceId = dev.deviceId?.Trim();
            }
            return dev;
        }

        private static RegisterInfo ToRegisterInfo(PropertyCollection reg)
        {
            if (reg == null)
            {
                return null;
            }
            return new RegisterInfo
            {
                compareType = reg.ToLong("compareType", 0),
                hardware = new HardwareData
                {
                    hddModel = reg["hddModel"],
                    hddSerial = reg["hddSerial"],
                    biosModel = reg["biosModel"],
                    biosSerial = reg["biosSerial"],
                    cpuModel = reg["cpuModel"],
                    cpuSerial = reg["cpuSerial"],
                    deviceId = reg["deviceId"]
                }
            };
        }
    }
}
