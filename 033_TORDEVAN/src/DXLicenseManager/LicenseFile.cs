/*
 * Given a license config file or a .key file, works out the paths of its related files in the same
 * directory: the key file, a draft request file, and the newest unlock .lic file.
 */
using System;
using System.Linq;
using IniParser;
using IniParser.Model;
using System.IO;
using System.Text.Json.Serialization;
using Quartz;

namespace TORDEVAN
{
    class LicenseFile
    {
        public string? config { get; private set; }
        public string? key { get; private set; }
        public string? request { get; private set; }
        public string? unlock { get; private set; }

        /// <summary>
        /// If the path is empty or the file does not exist, every property stays null.
        /// </summary>
        public LicenseFile(string configOrKeyFile)
        {
            if (!string.IsNullOrEmpty(configOrKeyFile) && File.Exists(configOrKeyFile))
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(configOrKeyFile));
                var file = Path.GetFileNameWithoutExtension(configOrKeyFile);
                if (!string.IsNullOrEmpty(dir) && !string.IsNullOrEmpty(file))
                {
                    var ext = Path.GetExtension(configOrKeyFile);
                    // The extension check ignores case. For a .key input only key is set, and
                    // config stays null.
                    if (string.Compare(ext, ".key", true) == 0)
                    {
                        this.key = configOrKeyFile;
                    }
                    else
                    {
                        this.config = configOrKeyFile;
                        // The assignment inside the condition sets key to the sibling
                        // "<name>.key". If that file is missing, key falls back to dx.key in the
                        // same directory, and that fallback's existence is not checked.
                        if (File.Exists(this.key = Path.Combine(dir, file + ".key")))
                        {
                            this.key = Path.Combine(dir, file + ".key");
                        }
                        else
                        {
                            this.key = Path.Combine(dir, "dx.key");
                        }
                    }
                    this.request = Path.Combine(dir, file + ".draft.lic");
                    // Excludes .draft.lic files, whose names would otherwise pass the prefix test,
                    // then takes the highest name in descending string order. "app.9.lic" sorts
                    // above "app.10.lic". Returns null when nothing matches.
                    this.unlock = Directory.GetFiles(dir, "*.lic", SearchOption.TopDirectoryOnly).ToList().Where(x => !x.EndsWith(".draft.lic")).Where(x => Path.GetFileNameWithoutExtension(x).StartsWith(file + ".")).OrderByDescending(x => x).FirstOrDefault();
                }
            }
        }
    }
}
