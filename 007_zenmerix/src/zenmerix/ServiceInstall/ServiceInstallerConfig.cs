/*
 * Holds the settings for installing a service and derives from them the service name, display name
 * and command line. Most members are plain properties over fields. cmdline, name and displayName
 * are recomputed on every read from binpath, cfgpath, id, project, generation, dispname and
 * verbose, so those must be set before the derived values are read. name and the generated cmdline
 * throw ArgumentException when binpath is empty.
 */
using System;
using System.IO;

#nullable disable

namespace TORDEVAN
{
    public class ServiceInstallerConfig
    {
        int _verbose = 0;
        public int verbose { get { return _verbose; } set { _verbose = value; } }

        string _server = null;
        public string server { get { return _server; } set { _server = value; } }

        string _project = null;
        public string project { get { return _project; } set { _project = value; } }

        string _id = null;
        public string id { get { return _id; } set { _id = value; } }

        string _generation = null;
        public string generation { get { return _generation; } set { _generation = value; } }

        string _cfgpath = null;
        public string cfgpath { get { return _cfgpath; } set { _cfgpath = value; } }

        string _binpath = null;
        public string binpath { get { return _binpath; } set { _binpath = value; } }

        bool _autoStart = true;
        public bool autoStart { get { return _autoStart; } set { _autoStart = value; } }

        string _dispname = null;
        public string dispname { get { return _dispname; } set { _dispname = value; } }

        string _desc = null;
        public string desc { get { return _desc; } set { _desc = value; } }

        /// <summary>
        /// No initializer, so this stays null until a credential is assigned.
        /// </summary>
        ServiceInstallerCredential _credential;
        public ServiceInstallerCredential credential { get { return _credential; } set { _credential = value; } }

        /// <summary>
        /// When non-empty, this overrides the command line that cmdline would otherwise build.
        /// </summary>
        string _cmdline = null;

        /// <summary>
        /// Safely extracts service name prefix from a config path.
        /// </summary>
        private static string GetSafeConfigPrefix(string path)
        {
            // Get base file name safely
            string filename = Path.GetFileNameWithoutExtension(path).Replace(' ', '_').Replace('.', '_');

            // Compute parent directory and its parent sequentially safely
            string cfgParent = "";
            // Any exception while walking up the directories only drops the parent part of the
            // prefix; the file name part is still used.
            try
            {
                string cfgDir = Path.GetDirectoryName(path);
                // Goes two levels up from the file, so the grandparent directory is used, not the
                // directory that holds the file.
                string cfgDirParent = string.IsNullOrEmpty(cfgDir) ? null : Path.GetDirectoryName(cfgDir);
                string grandname = string.IsNullOrEmpty(cfgDirParent) ? "" : Path.GetFileName(cfgDirParent);
                cfgParent = string.IsNullOrEmpty(grandname) ? "" : grandname.Replace(' ', '_').Replace('.', '_');
            }
            catch
            {
                cfgParent = "";
            }

            // For "C:\cfg\site\main.json" the file name is "main" and the grandparent is "cfg",
            // giving "@cfg$main". With no grandparent the result is "@main".
            return cfgParent.Length > 0 ? ("@" + cfgParent + "$" + filename) : ("@" + filename);
        }


        public string cmdline
        {
            get
            {
                if (!string.IsNullOrEmpty(_cmdline))
                    return _cmdline;

                // Both checks run only when no explicit command line was set, so an assigned
                // cmdline works even without binpath or cfgpath.
                if (string.IsNullOrEmpty(binpath))
                    throw new ArgumentException("binpath must be valid to auto generate command line.", "binpath");

                if (string.IsNullOrEmpty(cfgpath))
                    throw new ArgumentException("cfgpath must be valid to auto generate command line.", "cfgpath");

                // With binpath "C:\bin\svc.exe", verbose 0 and cfgpath "C:\c\x.json", this yields
                // "C:\bin\svc.exe" -v=0 -s=s -c="C:\c\x.json", each path in double quotes.
                string cmdline =
                    $"\"{binpath}\" -v={verbose} -s=s -c=\"{cfgpath}\"";

                if (!string.IsNullOrEmpty(generation))
                    cmdline += " -g=" + generation;

                return cmdline;
            }
            set
            {
                _cmdline = value;
            }
        }

        /// <summary>
        /// Gets the service name.
        /// </summary>
        /// <value></value>
        public string name
        {
            get
            {
                if (string.IsNullOrEmpty(binpath))
                    throw new ArgumentException("binpath must be valid to auto generate command line.", "binpath");

                // With binpath "C:\bin\svc.exe", id "7", project "p", cfgpath
                // "C:\cfg\site\main.json" and generation "2", the name is "svc_7_p@cfg$main_2".
                string serviceName = Path.GetFileNameWithoutExtension(binpath).Trim();
                if (!string.IsNullOrEmpty(id))
                    serviceName += $"_{id}";

                if (!string.IsNullOrEmpty(project))
                    serviceName += $"_{project}";

                if (!string.IsNullOrEmpty(cfgpath))
                {
                    serviceName += GetSafeConfigPrefix(cfgpath);
                }

                if (!string.IsNullOrEmpty(generation))
                    serviceName += $"_{generation}";

                return serviceName;
            }
        }

        /// <summary>
        /// Gets the service display name.
        /// </summary>
        /// <value></value>
        public string displayName
        {
            get
            {
                string serviceDisplayName = "";
                if (!string.IsNullOrEmpty(dispname))
                    serviceDisplayName += dispname.Trim();
                else if (!string.IsNullOrEmpty(binpath))
                    serviceDisplayName += Path.GetFileNameWithoutExtension(binpath).Trim();

                if (!string.IsNullOrEmpty(serviceDisplayName))
                {
                    // The project and config suffix is added only when both are set, and the
                    // config file name is used here without replacing spaces or dots.
                    if (!string.IsNullOrEmpty(project) && !string.IsNullOrEmpty(cfgpath))
                        serviceDisplayName += $" ({project}@{Path.GetFileNameWithoutExtension(cfgpath)})";
                }

                if (!string.IsNullOrEmpty(serviceDisplayName) && !string.IsNullOrEmpty(generation))
                    serviceDisplayName += " [" + generation + "]";

                // This is reached only when dispname is empty and binpath yields no file name, so
                // name then throws ArgumentException if binpath is empty.
                if (string.IsNullOrEmpty(serviceDisplayName))
                    serviceDisplayName = name;

                return serviceDisplayName;
            }
        }
    }
}
