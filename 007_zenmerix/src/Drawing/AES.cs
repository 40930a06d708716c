/*
 * Locates a license file's companion files and converts license text to and from an encrypted text
 * form. LicenseLocator derives the key, draft and selected license paths from one given path,
 * matching by file-name prefix within the same folder. EncryptLicense compresses UTF-8 text with
 * GZip, encrypts it with AES, Base64-encodes it, swaps in a custom alphabet and wraps it into
 * lines. DecryptLicense undoes those steps in reverse order. Both return an empty string when
 * content, key or iv is blank, and both depend on the two alphabet fields matching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Licensing
{
    /// <summary>
    /// Paths are resolved once, in the constructor. Every property stays null when the path is
    /// empty or names no existing file, and LicenseFile stays null when the path is itself a key
    /// file.
    /// </summary>
    class LicenseLocator
    {
        public string LicenseFile { get; private set; }
        public string SelectedLicenseFile { get; private set; }
        public string DraftLicenseFile { get; private set; }
        public string KeyFile { get; private set; }

        // Finds the license, key and draft license files that belong to the given file.
        public LicenseLocator(string path)
        {
            if (!String.IsNullOrEmpty(path) && File.Exists(path))
            {
                var FolderPath = Path.GetDirectoryName(Path.GetFullPath(path));
                var filePrefix = Path.GetFileNameWithoutExtension(path);

                if (!String.IsNullOrEmpty(FolderPath) && !String.IsNullOrEmpty(filePrefix))
                {
                    string fileExtension = Path.GetExtension(path);

                    // The comparison ignores case, so .KEY also counts.
                    if (String.Compare(fileExtension, ".key", true) == 0) {
                        this.KeyFile = path;
                    } else {
                        this.LicenseFile = path;

                        string keyIDname;
                        this.KeyFile = Path.Combine(FolderPath, filePrefix + ".key");

                        // A key named after the license file is used when it exists. Otherwise
                        // dx.key in the same folder is used whether or not it exists, so site.lic
                        // without site.key gives dx.key.
                        if (File.Exists(keyIDname = Path.Combine(FolderPath, filePrefix + ".key")))
                        {
                            this.KeyFile = Path.Combine(FolderPath, filePrefix + ".key");
                        }
                        else
                        {
                            this.KeyFile = Path.Combine(FolderPath, "dx.key");
                        }
                    }
     

                    this.DraftLicenseFile = Path.Combine(FolderPath, filePrefix + ".draft.lic");
                    
                    // Among the top-level .lic files other than *.draft.lic, keeps those whose
                    // name without extension starts with the prefix plus a dot, and takes the
                    // greatest by descending string order, or null if none. With prefix dx, the
                    // files dx.lic, dx.1.lic and dx.2.lic give dx.2.lic; dx.lic is skipped because
                    // its stem lacks the dot.
                    this.SelectedLicenseFile = Directory.GetFiles(FolderPath, "*.lic", SearchOption.TopDirectoryOnly) //dx.lic or anything else
                        .ToList().Where(lic => !lic.EndsWith(".draft.lic")) //not include draft.lic
                        .Where(file => Path.GetFileNameWithoutExtension(file).StartsWith(filePrefix + "."))
                        .OrderByDescending(file => file).FirstOrDefault();
                }
            }
        }
    }

    /// <summary>
    /// Changing either alphabet field or the cipher settings leaves license text written earlier
    /// unreadable.
    /// </summary>
    static class LicenseCrypto
    {
        /// <summary>
        /// Maps each character by position: its index in charset picks the character at that index
        /// in newCharset. A character missing from charset throws IndexOutOfRangeException. The
        /// callers swap the two alphabets to map in each direction.
        /// </summary>
        static string EncodeToBase64(string input, string charset, string newCharset)
        {
            string encodedString = string.Empty;
            foreach (char c in input)
            {
                int index = charset.IndexOf(c);
                if (index < 0)
                    throw new IndexOutOfRangeException($"Character {c} cannot be converted.");

                char encodedChar = newCharset.ElementAt(index);
                encodedString += encodedChar;
            }
            return encodedString;
        }

        /// <summary>
        /// Key and iv are cut to their first 16 UTF-8 bytes, matching the 128-bit key size; fewer
        /// than 16 bytes gives a length that Aes rejects. Encryption and decryption must be given
        /// the same strings.
        /// </summary>
        static Aes CreateAes(string key, string iv)
        {
            Aes rtn = Aes.Create();
            rtn.Mode = CipherMode.ECB;
            rtn.Padding = PaddingMode.Zeros;
            rtn.KeySize = 128;
            rtn.Key = Encoding.UTF8.GetBytes(key).Take(16).ToArray();
            rtn.IV = Encoding.UTF8.GetBytes(iv).Take(16).ToArray();

            return rtn;
        }

        /// <summary>
        /// Whitespace-only strings count as empty.
        /// </summary>
        static bool IsAnyNullOrEmpty(string str1, string str2, string str3)
        {
            return string.IsNullOrWhiteSpace(str1) ||
                   string.IsNullOrWhiteSpace(str2) ||
                   string.IsNullOrWhiteSpace(str3);
        }

        static byte[] ToGZip(string content)
        {
            using (MemoryStream compressedStream = new MemoryStream())
            {
                using (GZipStream compressStream = new GZipStream(compressedStream, CompressionMode.Compress))
                {
                    using (MemoryStream plainStream = new MemoryStream(Encoding.UTF8.GetBytes(content)))
                    {
                        plainStream.CopyTo(compressStream);
                    }
                }
                // The bytes are read after the GZipStream block closes, because disposing that
                // stream writes the final compressed data; MemoryStream.ToArray still works on the
                // closed stream.
                return compressedStream.ToArray();
            }
        }

        public static string DecryptLicense(string content, string key, string iv)
        {
            string plainText = string.Empty;
            if (!IsAnyNullOrEmpty(content, key, iv))
            {
                // The line breaks that EncryptLicense adds are removed first, because CR and LF
                // are not in the license alphabet and would throw in EncodeToBase64.
                var buffer = Convert.FromBase64String(
                    EncodeToBase64(content.Replace("\r", "").Replace("\n", "").Trim(), base64Charset, base64Newcharset));

                using (Aes oAes = CreateAes(key, iv))
                {
                    //Create object of IDecryptor using ICryptoTransform
                    using (ICryptoTransform decryptor = oAes.CreateDecryptor(oAes.Key, oAes.IV))
                    {
                        // decryptor is ICryptoTransform and specifies the way to transform data in cryptostream.
                        using (MemoryStream encryptStream = new MemoryStream())
                        {
                            using (CryptoStream cs = new CryptoStream(encryptStream, decryptor, CryptoStreamMode.Write))
                            {
                                //call Write method of cryptoStream(here &cs) with encrypted data as a parameter.
                                cs.Write(buffer, 0, buffer.Length);
                                // Pushes the last block into encryptStream before its bytes are
                                // read below.
                                cs.FlushFinalBlock();

                                using (MemoryStream ms2 = new MemoryStream(encryptStream.ToArray()))
                                {
                                    // The decrypted bytes are GZip data, because EncryptLicense
                                    // compresses before it encrypts.
                                    using (GZipStream decompressDataStream = new GZipStream(ms2, CompressionMode.Decompress))
                                    {
                                        using (MemoryStream savePlainTextOfDecryptedStreamAsTextArray = new MemoryStream())
                                        {
                                            decompressDataStream.CopyTo(savePlainTextOfDecryptedStreamAsTextArray);

                                            plainText = Encoding.UTF8.GetString(savePlainTextOfDecryptedStreamAsTextArray.ToArray());
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return plainText;
        }

        public static string EncryptLicense(string content, string key, string iv)
        {
            string tmp = string.Empty;
            if (!IsAnyNullOrEmpty(content, key, iv))
            {

                var buffer = ToGZip(content);

                using (Aes oAes = CreateAes(key, iv))
                {
                    //Create encryptor from this instance of the Aes. This off course uses Key and IV.
                    using (ICryptoTransform encryptor = oAes.CreateEncryptor(oAes.Key, oAes.IV))
                    {
                        using (MemoryStream ms1 = new MemoryStream())
                        {
                            // encryptor is ICryptoTransform and specifies the way to transform data in cryptostream.
                            using (CryptoStream cs = new CryptoStream(ms1, encryptor, CryptoStreamMode.Write))
                            {
                                //call Write method of cryptoStream(here &cs) with buffer as a parameter.
                                cs.Write(buffer, 0, buffer.Length);
                                cs.FlushFinalBlock();

                                // Standard Base64 is mapped into the license alphabet, the reverse
                                // of the mapping DecryptLicense applies.
                                var base64Str = EncodeToBase64(Convert.ToBase64String(ms1.ToArray()), base64Newcharset, base64Charset);

                                //insert carriage return to Base64 string;
                                var numOfLines = base64Str.Length;
                                var tmpMax = 50; //characters per line

                                // Lines hold at most 50 characters and each ends in CRLF, the last
                                // one included: 120 characters give lines of 50, 50 and 20.
                                for (int i = 0; i < numOfLines; i += tmpMax)
                                {
                                    int strLen = Math.Min(tmpMax, numOfLines - i);
                                    tmp += base64Str.Substring(i, strLen) + "\r\n";
                                }
                            }
                        }
                    }
                }
            }
            return tmp;
        }

        //alphabet of the license text and the standard Base64 alphabet it maps onto.
        static string base64Charset = "triG[JlvW7>Psb3<!1dNz,:/Fox+_&]^4})akV0nw%2.*B8q?RHjTLeC{cMOY-X96";
        static string base64Newcharset = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/=";
    }
}
