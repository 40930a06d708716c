/*
 * JSON shapes for the module config and its tasks. Default() yields a ready-made config with one
 * enabled task, and the task JSON adds port and credential fields to the base task schema.
 */
using System.Collections.Generic;

namespace dxopcuasvr
{
    public class OpcUaConfigJson : TORDEVAN.BaseConfigJson<OpcUaConfigTaskJson>
    {
        /// <summary>
        /// Returns a new object on each call, so callers can change it without affecting later
        /// defaults.
        /// </summary>
        public static OpcUaConfigJson Default()
        {
            return new OpcUaConfigJson()
            {
                id = Strings.M(),
                meta = new TORDEVAN.BaseConfigMeta() { name = "dxopcuasvr" },
                task = new List<OpcUaConfigTaskJson>
                {
                    new OpcUaConfigTaskJson()
                    {
                        enable = true,
                        id = Strings.m(),
                        desc = Strings.N(),
                        port = OpcUaConfigTask.DefaultPort,
                        username = Strings.n(),
                        password = Strings.n(),
                        watchdog = 5000,
                        data = new List<Dictionary<string, object>>
                        {
                            new Dictionary<string, object>()
                            {
                                { Strings.O(), Strings.o() }
                            }
                        }
                    }
                }
            };
        }
    }

    public class OpcUaConfigTaskJson : TORDEVAN.BaseConfigTaskJson
    {
        private int             _port;
        /// <summary>
        /// OPC-UA サーバ TCP ポート (0 または省略で自動割当)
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

        public OpcUaConfigTaskJson()
        {
            this.id = Strings.m();
            // Zero is the value OpcUaConfigTask treats as a request for a port derived from the
            // config path instead of a fixed one.
            this.port = 0;
            this.username = Strings.n();
            this.password = Strings.n();
        }
    }
}
