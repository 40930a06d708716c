/*
 * Encrypts license text by compressing its UTF-8 bytes with GZip, encrypting them with AES-128 in
 * ECB mode with zero padding, encoding the result as Base64 remapped through a substitution
 * alphabet, and wrapping it into 50-character lines; Decrypt undoes each of these steps in reverse
 * order. LicenseIni adds extension methods that read typed values from an INI property collection
 * and fall back to defaults. The data classes describe license, application, system and hardware
 * details. HardwareData takes a hardware snapshot through WMI on Windows or shell commands on
 * Linux and macOS, and compares two snapshots under a bit mask. A static flag, set when any WMI
 * query fails, turns that comparison off for every instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using IniParser.Model;

namespace TORDEVAN
{
    static class LicenseCore
    {
        /// <summary>
        /// Each character at some index stands for the character at the same index of
        /// BASE64_KEY_STANDARD. Both strings must keep the same length and hold no repeated
        /// characters, because ConvertBase64String maps by the first IndexOf match.
        /// </summary>
        private static readonly string BASE64_KEY_ENCODED = "triG[JlvW7>Psb3<!1dNz,:/Fox+_&]^4})akV0nw%2.*B8q?RHjTLeC{cMOY-X96";
        /// <summary>
        /// The standard Base64 alphabet with '=' appended, so padding characters are remapped as
        /// well.
        /// </summary>
        private static readonly string BASE64_KEY_STANDARD = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/=";

        /// <summary>
        /// Maps each character of data to the character at the same position in the target
        /// alphabet, one character at a time. Any character missing from `from`, such as a line
        /// break, throws, which is why Decrypt strips CR and LF first. Empty input returns an empty
        /// string.
        /// </summary>
        private static string ConvertBase64String(string data, string from, string to)
        {
            var ret = "";
            data.ToList().ForEach(c =>
            {
                var index = from.IndexOf(c);
                if (index < 0)
                {
                    throw new IndexOutOfRangeException(string.Format("Character {0} cannot be converted.", c));
                }
                var convert = to.ElementAt(index);
                ret += convert;
            });
            return ret;
        }

        /// <summary>
        /// The key and IV are the first 16 UTF-8 bytes of the given strings. A string shorter than
        /// 16 bytes gives a shorter array, and the AES property setters reject arrays of the wrong
        /// size.
        /// </summary>
        private static Aes CreateRijndael(string key, string chain)
        {
            Aes oaes = Aes.Create();

            // AES Properties
            oaes.Mode = CipherMode.ECB;
            // Zero padding is not removed on decryption, so the buffer passed to GZip in Decrypt
            // can end with up to 15 zero bytes.
            oaes.Padding = PaddingMode.Zeros;
            // The key size is set before Key, so the 16-byte key assigned next matches it.
            oaes.KeySize = 128;
            oaes.Key = Encoding.UTF8.GetBytes(key).Take(16).ToArray();
            oaes.IV = Encoding.UTF8.GetBytes(chain).Take(16).ToArray();
            return oaes;
        }

        /// <summary>
        /// When this returns true, both Encrypt and Decrypt return an empty string instead of
        /// throwing.
        /// </summary>
        private static bool IsParamNullOrWhiteSpace(string data, string key, string chain)
        {
            return string.IsNullOrWhiteSpace(data) ||
                string.IsNullOrWhiteSpace(key) ||
                string.IsNullOrWhiteSpace(chain);
        }

        public static string Decrypt(string data, string key, string chain)
        {
            var ret = string.Empty;
            if (!IsParamNullOrWhiteSpace(data, key, chain))
            {
                byte[] bytes;
                // Removes the CR/LF pairs that Encrypt inserts and trims the ends, then maps the
                // text back to the standard alphabet and decodes it. Any other foreign character
                // throws in ConvertBase64String, and malformed Base64 throws in Convert.
                bytes = Convert.FromBase64String(ConvertBase64String(data.Replace("\r", "").Replace("\n", "").Trim(), BASE64_KEY_ENCODED, BASE64_KEY_STANDARD));
                using (Aes oaes = CreateRijndael(key, chain))
                {
                    using (ICryptoTransform decrypto = oaes.CreateDecryptor(oaes.Key, oaes.IV))
                    {
                        using (var ms = new MemoryStream())
                        {
                            using (var cs = new CryptoStream(ms, decrypto, CryptoStreamMode.Write))
                            {
                                cs.Write(bytes, 0, bytes.Length);
                                // The final block must be flushed before ms.ToArray(), or the last
                                // 16 bytes would be missing from the output.
                                cs.FlushFinalBlock();
                                var byArrayOutput = ms.ToArray();
                                using (var mstmp = new MemoryStream(byArrayOutput))
                                {
                                    using (var cstmp = new GZipStream(mstmp, CompressionMode.Decompress))
                                    {
                                        using (var msgzip = new MemoryStream())
                                        {
                                            // Decompresses the whole payload into memory and
                                            // decodes it as UTF-8, which reverses the first step
                                            // of Encrypt.
                                            cstmp.CopyTo(msgzip);
                                            ret = Encoding.UTF8.GetString(msgzip.ToArray());
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return ret;
        }

        public static string Encrypt(string data, string key, string chain)
        {
            var ret = string.Empty;
            if (!IsParamNullOrWhiteSpace(data, key, chain))
            {
                byte[] bytes;
                using (var stream = new MemoryStream())
                {
                    // The GZipStream has to be disposed before stream.ToArray() below, so that the
                    // compressor writes its remaining data and trailer first.
                    using (var cs = new GZipStream(stream, CompressionMode.Compress))
                    {
                        using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(data)))
                        {
                            memoryStream.CopyTo(cs);
                        }
                    }
                    bytes = stream.ToArray();
                }
                var byArray = bytes;
                using (Aes mainAES = CreateRijndael(key, chain))
                {
                    using (ICryptoTransform encrypto = mainAES.CreateEncryptor(mainAES.Key, mainAES.IV))
                    {
                        using (var ms = new MemoryStream())
                        {
                            using (var cs = new CryptoStream(ms, encrypto, CryptoStreamMode.Write))
                            {
                                cs.Write(byArray, 0, byArray.Length);
                                cs.FlushFinalBlock();

                                // Base64-encodes the ciphertext, then swaps each character into
                                // the substitution alphabet.
                                var resultString = ConvertBase64String(Convert.ToBase64String(ms.ToArray())
                                            .ToString(), BASE64_KEY_STANDARD, BASE64_KEY_ENCODED);
                                // Splits the text into lines of at most 50 characters, each ending
                                // in CRLF. For example, 120 characters give lines of 50, 50 and
                                // 20, so the output always ends with "\r\n".
                                int maxLength = 50;
                                var len = resultString.Length;
                                int i = 0;
                                while (i < len)
                                {
                                    // Math.Min shortens the last piece so that Substring stays
                                    // within the string.
                                    var piece = Math.Min(maxLength, len - i);
                                    ret += resultString.Substring(i, piece) + "\r\n";
                                    i += maxLength;
                                }
                            }
                        }
                    }
                }
            }
            return ret;
        }
    }

    static class LicenseIni
    {
        /// <summary>
        /// Returns defaultVal when the stored value is null or does not parse as a long.
        /// </summary>
        public static long ToLong(this PropertyCollection data, string key, long defaultVal)
        {
            var ret = defaultVal;
            if (long.TryParse(data[key], out long val))
            {
                ret = val;
            }
            return ret;
        }

        /// <summary>
        /// The value must match format exactly. A null provider means the current culture is used,
        /// and defaultVal is returned on any mismatch.
        /// </summary>
        public static DateTime ToDateTime(this PropertyCollection data, string key, string format, DateTime defaultVal)
        {
            var ret = defaultVal;
            if (DateTime.TryParseExact(data[key], format, null, DateTimeStyles.None, out DateTime val))
            {
                ret = val;
            }
            return ret;
        }

        /// <summary>
        /// Reads a '|'-separated list of "name,version" entries and skips any entry that
        /// AppData.Parse rejects. A blank value returns null, not an empty list. For example,
        /// "a,1|b|c,2" gives a and c, and if defaultList contains "c", then c is flagged as
        /// default.
        /// </summary>
        public static List<AppData> ToAppData(this PropertyCollection data, string key, List<string> defaultList)
        {
            List<AppData>? ret = null;
            var str = data[key];
            if (!string.IsNullOrWhiteSpace(str))
            {
                ret = new List<AppData>();
                str.Split('|').ToList().ForEach(r =>
                {
                    var data = AppData.Parse(r);
                    if (data != null)
                    {
                        ret.Add(data);
                    }
                });
            }
            if (defaultList != null && defaultList.Any() && ret != null && ret.Any())
            {
                // The name match uses List.Contains, so it is exact and case-sensitive.
                ret.Where(r => defaultList.Contains(r.name)).ToList().ForEach(r => r.isDefault = true);
            }
            return ret;
        }
    }

    class LicenseKeyData
    {
        public string? module { get; set; }
        public DateTime? receiveTime { get; set; }
        public string? key { get; set; }
    }

    class LicenseData
    {
        public ProductEdition edition { get; set; }
        public RegisterInfo? reg { get; set; }
        public string? project { get; set; }
        public string? appBuild { get; set; }
        public List<LicenseKeyData>? key { get; set; }

        /// <summary>
        /// Matches when keyData's id equals project and its reg compares equal to this reg through
        /// that type's own Equals. This is an overload and does not change object.Equals.
        /// </summary>
        public bool Equals(KeyData keyData)
        {
            return keyData != null && keyData.reg != null && keyData.id == project && keyData.reg.Equals(reg);
        }
    }

    class AppData
    {
        public string? name { get; set; }
        public string? version { get; set; }
        public bool isDefault { get; set; }

        /// <summary>
        /// Requires exactly one comma: "a,b,c" or "a" returns null. The parts are not trimmed.
        /// </summary>
        public static AppData? Parse(string data)
        {
            if (!string.IsNullOrWhiteSpace(data))
            {
                var val = data.Split(',');
                if (val.Length == 2)
                {
                    return new AppData { name = val[0], version = val[1], isDefault = false };
                }
            }
            return null;
        }
    }


    class SystemData
    {
        public AppData? os { get; set; }
        public string? osKey { get; set; }
        public string? osMemory { get; set; }
        public string? osRam { get; set; }
        public List<AppData>? browser { get; set; }
        public List<AppData>? framework { get; set; }
    }

    class HardwareData
    {
        /// <summary>
        /// Static, so one failed WMI query marks every instance. Nothing here resets it, and while
        /// it is true, Equals accepts any non-null data.
        /// </summary>
        public static bool invalid { get; set; }

        public string? hddModel { get; set; }
        public string? hddSerial { get; set; }
        public string? biosModel { get; set; }
        public string? biosSerial { get; set; }
        public string? cpuModel { get; set; }
        public string? cpuSerial { get; set; }
        public string? deviceId { get; set; }

        /// <summary>
        /// Bits 2, 4, 8 and 16 of compareType select the disk, BIOS, CPU and device ID groups; bit
        /// 1 is ignored. The result is false only when no selected group matches. For example, with
        /// compareType 6 and a different disk but the same BIOS, count is 1 and the result is true
        /// with an empty reason. If both differ, the reason is "Hardware details (harddisk, BIOS)
        /// not match.".
        /// </summary>
        public bool Equals(HardwareData? data, long compareType, out string reason)
        {
            var ret = true;
            reason = "";
            var compareStorage = (compareType & 2L) > 0;
            var compareBios = (compareType & 4L) > 0;
            var compareCpu = (compareType & 8L) > 0;
            var compareDevice = (compareType & 16L) > 0;
            if (data != null)
            {
                if (!invalid)
                {
                    if (compareStorage || compareBios || compareCpu || compareDevice)
                    {
                        var count = 0;
                        var keys = new List<string>();
                        if (compareStorage)
                        {
                            if (hddModel != data.hddModel || hddSerial != data.hddSerial)
                            {
                                keys.Add("harddisk");
                            }
                            else
                            {
                                count++;
                            }
                        }
                        if (compareBios)
                        {
                            if (biosModel != data.biosModel || biosSerial != data.biosSerial)
                            {
                                keys.Add("BIOS");
                            }
                            else
                            {
                                count++;
                            }
                        }
                        if (compareCpu)
                        {
                            if (cpuModel != data.cpuModel || cpuSerial != data.cpuSerial)
                            {
                                keys.Add("CPU");
                            }
                            else
                            {
                                count++;
                            }
                        }
                        if (compareDevice)
                        {
                            if (deviceId != data.deviceId)
                            {
                                keys.Add("device ID");
                            }
                            else
                            {
                                count++;
                            }
                        }
                        // When at least one group was selected, a count of 0 means every selected
                        // group added its name to keys.
                        if (count == 0)
                        {
                            if (keys.Any())
                            {
                                ret = false;
                                reason = "Hardware details (" + string.Join(", ", keys) + ") not match.";
                            }
                        }
                    }
                    else
                    {
                        ret = false;
                        reason = "Hardware license data comparison type is invalid.";
                    }
                }
            }
            else
            {
                ret = false;
                reason = "Hardware license data is invalid.";
            }
            return ret;
        }

        /// <summary>
        /// Joins the model values of all returned instances with ',' and does the same for the
        /// serial values; array-valued models, such as BIOS version lists, are joined with spaces
        /// first. Any exception, including ToString on a null property value, empties both outputs
        /// and sets invalid.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static void FromDeviceWindowsWmi(string objId, string modelId, string serialId, out string model, out string serial)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * from " + objId))
                {
                    var list = new List<string>();
                    var list2 = new List<string>();
                    foreach (var item in searcher.Get())
                    {
                        var value = item[modelId];
                        if (value is Array)
                        {
                            list.Add(string.Join(" ", (string[])value));
                        }
                        else
                        {
                            list.Add(item[modelId].ToString());
                        }
                        list2.Add(item[serialId].ToString());
                    }
                    model = string.Join(",", list);
                    serial = string.Join(",", list2);
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Failed to find " + objId);
                model = string.Empty;
                serial = string.Empty;
                invalid = true;
            }
        }

        /// <summary>
        /// Removes control characters such as CR, LF and tab, so that stray whitespace from WMI
        /// does not break the string comparisons in Equals.
        /// </summary>
        private static string RemoveControlChar(string data)
        {
            return string.Join("", data.Where(x => !char.IsControl(x)).Select(x => x));
        }

        /// <summary>
        /// Returns null on platforms that are neither Windows, Linux nor macOS; Equals treats a
        /// null argument as invalid license data.
        /// </summary>
        public static HardwareData? FromDevice()
        {
            HardwareData? ret = null;
            if (Common.IsWindows())
            {
                var hddModel = string.Empty;
                var hddSerial = string.Empty;
                var biosModel = string.Empty;
                var biosSerial = string.Empty;
                var cpuModel = string.Empty;
                var cpuSerial = string.Empty;
                var uuidSolution = string.Empty;
                try
                {
                    FromDeviceWindowsWmi("Win32_Processor", "Name", "ProcessorId", out cpuModel, out cpuSerial);
                    // The product UUID becomes deviceId, and the IdentifyingNumber value is
                    // discarded.
                    FromDeviceWindowsWmi("Win32_ComputerSystemProduct", "UUID", "IdentifyingNumber", out uuidSolution, out _);
                    FromDeviceWindowsWmi("Win32_DiskDrive", "Model", "SerialNumber", out hddModel, out hddSerial);
                    FromDeviceWindowsWmi("Win32_BIOS", "BIOSVersion", "SerialNumber", out biosModel, out biosSerial);
                }
                catch (Exception)
                {
                }
                ret = new HardwareData
                {
                    hddModel = RemoveControlChar(hddModel),
                    hddSerial = RemoveControlChar(hddSerial),
                    biosModel = RemoveControlChar(biosModel),
                    biosSerial = RemoveControlChar(biosSerial),
                    cpuModel = RemoveControlChar(cpuModel),
                    cpuSerial = RemoveControlChar(cpuSerial),
                    deviceId = RemoveControlChar(uuidSolution)
                };
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Reads the disk behind the filesystem of the current directory through udevadm:
                // its ID_SERIAL for the model and its by-uuid link for the serial. BIOS and CPU
                // are fixed at "NA", so two such snapshots always match on those groups, and
                // deviceId comes from the D-Bus machine ID.
                ret = new HardwareData
                {
                    hddModel = LinuxProcess.ReadCommand("df . | tail -1 | awk {'print $1'} | (read name; udevadm info --query=all --name=$name) | grep ID_SERIAL= | awk '{print substr($0,14)}'").Result,
                    hddSerial = LinuxProcess.ReadCommand("df . | tail -1 | awk {'print $1'} | (read name; udevadm info --query=all --name=$name) | grep 'S: disk/by-uuid/' | awk '{print substr($0,17)}'").Result,
                    biosModel = "NA",
                    biosSerial = "NA",
                    cpuModel = "NA",
                    cpuSerial = "NA",
                    deviceId = LinuxProcess.ReadCommand("cat /var/lib/dbus/machine-id").Result
                };
            }
            return ret;
        }
    }
}
