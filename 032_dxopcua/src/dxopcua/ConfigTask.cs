/*
 * Runtime settings for one OPC-UA server task, copied from the task JSON. A port of 0 is replaced
 * by one hashed from the config file's parent directory. Configs in different directories
 * therefore tend to get different ports without sharing any state. Credentials are copied
 * unchanged.
 */
using UnifiedAutomation.UaServer;
using System.Collections.Generic;
using System.IO;

namespace dxopcuasvr
{
    public class OpcUaConfigTask : TORDEVAN.BaseConfigTask<OpcUaConfigTask, OpcUaConfigData, TORDEVAN.DriverConfigDataCsv>
    {
        internal const int DefaultPort = 48030;
        /// <summary>
        /// Width of the automatic port window, so derived ports fall between 48030 and 49029
        /// inclusive.
        /// </summary>
        private const int AutoOpcUaPortRange = 1000;

        private int             _port;
        /// <summary>
        /// OPC-UA サーバ TCP ポート
        /// </summary>
        public int              port
        {
            get => _port;
            set => _port = value;
        }

        private string          _username;
        /// <summary>
        /// クライアント接続ユーザー名
        /// </summary>
        public string           username
        {
            get => _username;
            set => _username = value;
        }

        private string          _password;
        /// <summary>
        /// クライアント接続パスワード
        /// </summary>
        public string           password
        {
            get => _password;
            set => _password = value;
        }

        public OpcUaConfigTask()
        {
        }

        public OpcUaConfigTask(OpcUaConfigTaskJson src, string configPath, string moduleId, ref List<TORDEVAN.StatusMessage> msg) : base(src, configPath, moduleId, ref msg, false)
        {
            if (src != null)
            {
                this.port = src.port;
                // Only an exact 0 triggers derivation; any other value, negative included, is kept
                // as given.
                if (this.port == 0)
                {
                    this.port = ComputePathIsolatedDefaultPort(configPath);
                }
                this.username = src.username;
                this.password = src.password;
            }
        }

        /// <summary>
        /// 設定ファイルの親ディレクトリのみから OPC-UA ポートを算出する。
        /// </summary>
        private static int ComputePathIsolatedDefaultPort(string specFilePath)
        {
            try
            {
                var parentDir = Path.GetDirectoryName(specFilePath ?? Strings.n()) ?? Strings.n();
                // When no parent directory is found, the fixed default is returned, as it is for
                // any exception.
                if (string.IsNullOrEmpty(parentDir))
                {
                    return DefaultPort;
                }
                // Lower-casing makes paths that differ only in letter case map to the same port.
                parentDir = parentDir.ToLowerInvariant();
                // FNV-1a 32bit
                uint hash = 2166136261u;
                foreach (var ch in parentDir)
                {
                    hash ^= ch;
                    hash *= 16777619u;
                }
                // The remainder is below 1000, so the cast cannot overflow; a hash whose remainder
                // is 437 gives port 48467.
                return DefaultPort + (int)(hash % AutoOpcUaPortRange);
            }
            catch
            {
                return DefaultPort;
            }
        }

        public override OpcUaConfigTask Create(object src, string srcPath, string moduleId, ref List<TORDEVAN.StatusMessage> msg)
        {
            return new OpcUaConfigTask((dynamic)src, srcPath, moduleId, ref msg);
        }
    }
}
