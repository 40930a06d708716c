/*
 * Publishes tag data received from other modules through OPC UA servers, one per configured task,
 * each on that task's port. ProcessChange filters incoming tag changes and appends them to a
 * per-task list in messageQue, guarded by syncObject. StartTask applies settings to the shared
 * default application instance, starts a ServerHost, requires every endpoint to report good, and
 * then launches WorkingProc. About once a second, WorkingProc drains that task's list, keeps the
 * newest value per tag name, converts it to the configured type and writes it to the node at the
 * configured address. Hosts are kept by task id so StopTask can stop them all.
 */
using Annotations;

using TORDEVAN;

using dxopcuasvr.Properties;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using UnifiedAutomation.UaBase;
using UnifiedAutomation.UaSchema;
using UnifiedAutomation.UaServer;

namespace dxopcuasvr
{
    /// <summary>
    /// OPCUAサーバモジュールクラス
    /// </summary>
    public class OpcUaServer : DXModule<OpcUaConfig, OpcUaConfigTask, OpcUaConfigJson, OpcUaConfigTaskJson>
    {
        /// <summary>
        /// Created in InitializeStartingObject, so RegisterTags and ProcessChange depend on that
        /// method having run first; otherwise they dereference null.
        /// </summary>
        Store filter;

        protected override ModuleType DEFAULT_MODULETYPE => ModuleType.Subject;
        protected override string DEFAULT_ADDINNAME => Resources.DefaultAddinName;
        protected override bool ExclusiveResourceRestart => true;
        protected override string CSV_DEFAULT_CONTENT => Resources.CsvDefaulContent;

        /// <summary>
        /// Pending tag changes keyed by task id; ProcessChange fills the lists and GetWriteValue
        /// removes a task's whole list when it drains it.
        /// </summary>
        private ConcurrentDictionary<string, List<TagData>> messageQue = new ConcurrentDictionary<string, List<TagData>>();
        /// <summary>
        /// Guards the List&lt;TagData&gt; values in messageQue: ConcurrentDictionary protects only
        /// the dictionary, not appends to or copies of the lists it holds.
        /// </summary>
        private readonly object syncObject = new object();

        /// <summary>
        /// サーバ実行タスク＋ハンドルマップ（＜タスクID,OPCサーバークラス","実行するOPCサーバーハンドル＞）
        /// </summary>
        private Dictionary<string, ServerHost> _Handle = new Dictionary<string, ServerHost>();

        public OpcUaServer(CommandLineOption _cmdline, ILogger<OpcUaServer> _logger, IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime)
        {
        }

        protected override void RegisterTags()
        {
            base.RegisterTags();
            foreach (var task in config.task)
            {
                // Every task's dataList is registered under the same module name, which is also
                // the name ProcessChange passes to Filter.
                filter.Register(task.dataList, Resources.ModuleName);
            }
        }

        protected override void InitializeStartingObject()
        {
            base.InitializeStartingObject();
            // A fresh Store is built here on each initialization, replacing any earlier one,
            // before RegisterTags can register task data lists in it.
            filter = new Store(false, false, false);
        }

        /// <summary>
        /// モジュール固有の初期化および開始処理
        /// </summary>
        protected override void ModuleBuilder(CancellationToken token)
        {
            // The license and the settings below go onto the process-wide default application
            // instance that every task's server shares, before the base builder runs.
            ApplicationLicenseManager.AddProcessLicenses(PlatformUtils.GetAssembly(typeof(OpcUaServer)), Resources.LicenceContent);

            var instance = ApplicationInstanceBase.Default;

            //セキュリティプロバイダを指定する(暗号ライブラリ)
            instance.SecurityProvider = new BouncyCastleSecurityProvider();

            //証明書を自動生成する
            instance.AutoCreateCertificate = true;

            //信用されていない証明書の受信時の処理を登録する
            instance.UntrustedCertificate += Application_UntrustedCertificate;

            base.ModuleBuilder(token);
        }

        /// <summary>
        /// 外部モジュールから受領したデータに変化があった場合に実施する処理を記載する
        /// 共通データ変換の完了後にコールバックされる。その為、共通データへ変換して
        /// 登録してデータの変更のみ実施すれば、後は共通モジュール側で処理を実施する
        /// </summary>
        /// <param name="data"></param>
        /// <param name="topicSrc"></param>
        /// <param name="topicDst"></param>
        protected override void ProcessChange(List<TagData> data, string topicSrc, string topicDst)
        {
            // Null or empty input returns before any queue is touched.
            if (data == null || !data.Any())
            {
                return;
            }

            try
            {
                config.task.ForEach(task =>
                {
                    // The Filter call does not use the task, so every task whose loop runs here
                    // appends the same filtered list to its own queue.
                    var filtered = filter.Filter(data, false, Resources.ModuleName, Resources.ModuleName, false);

                    if (filtered.Any())
                    {
                        if (!messageQue.ContainsKey(task.id))
                            messageQue.TryAdd(task.id, new List<TagData>());

                        // The lock is needed even after the TryAdd above: GetWriteValue may remove
                        // the list between these two steps, so GetOrAdd recreates it under the
                        // lock, and List.AddRange itself is not thread-safe.
                        lock (syncObject)
                        {
                            messageQue.GetOrAdd(task.id, _ => new List<TagData>()).AddRange(filtered);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Any failure drops this whole batch after logging its tag count and source topic;
                // entries already queued for earlier tasks stay.
                status.LogException(ex, string.Format(Resources.LogDataChangeError, data.Count, topicSrc));
            }
        }

        protected override bool StartTask(OpcUaConfigTask task, CancellationToken token)
        {
            status.LogInformation(Resources.LogServerConstruct, task.id, task.port);

            // Settings are applied to the shared instance only while it has not started; once a
            // server is running, later calls leave them unchanged.
            SetPlatformConfig(task);
            // Username logon is enabled only when both username and password are non-blank;
            // otherwise only anonymous logon is enabled, never both. Either way the setting
            // replaces the shared instance's identity settings.
            if(string.IsNullOrWhiteSpace(task.username) == false && string.IsNullOrWhiteSpace(task.password) == false)
            {
                //ユーザID/パスワードログオンを使用する
                SetIdentityToken(false, true);
            }
            else
            {
                //匿名ログオンを使用する
                SetIdentityToken(true, false);
            }

            //OPCUAサーバークラスのインスタンスを生成
            var svr = new ServerHost(task, tags, status);

            //サーバを起動する
            try
            {
                // A start failure is logged with task id and port, and the task reports false
                // without a handle or write loop.
                ApplicationInstanceBase.Default.Start(svr, null, svr, false);
            }
            catch (Exception e)
            {
                status.LogError(Resources.LogServerStartError, task.id, task.port, e.Message);
                return false;
            }

            //エンドポイントがすべて良好な状態になっているかを確認する
            if (!CheckStartup(svr))
            {
                status.LogError(Resources.LogEndpointCheckError, task.id, task.port);
                // Stop failures during this rollback are swallowed so the task still reports false
                // rather than throwing.
                try
                {
                    svr.Stop();
                }
                catch
                {

                }
                return false;
            }

            //エンドポイントをログ出力する
            LogEndpointStatuses(svr);

            //書き込み処理スレッドを立ち上げる
            _ = Task.Run(() => WorkingProc(svr, task, token), token);

            //サーバハンドルを保持
            _Handle.Add(task.id, svr);

            // By this point the server runs, its write loop is started and its handle is kept. A
            // duplicate task.id would make _Handle.Add throw after the server and loop were
            // already started.
            return true;
        }

        /// <summary>
        /// 実行中のサーバをすべて停止する
        /// </summary>
        protected override void StopTask()
        {
            // With no running hosts nothing is logged; otherwise each host is stopped and the map
            // emptied so a later StartTask can reuse the same ids.
            if (_Handle.Any())
            {
                status.LogInformation(Resources.LogServerStop);
                foreach (var handle in _Handle)
                {
                    handle.Value.Stop();
                }
                _Handle.Clear();
            }
        }

        /// <summary>
        /// 外部モジュールへのデータ書き込み処理
        /// </summary>
        /// <param name="token"></param>
        private async Task WorkingProc(ServerHost svr, OpcUaConfigTask task, CancellationToken token)
        {
            //出力ループ
            while (!token.IsCancellationRequested)
            {
                // Returns empty lists when nothing is queued, so the write step is skipped in idle
                // cycles.
                GetWriteValue(task, out var dataConfigList, out var writeValues, token);
                if(dataConfigList.Any())
                    SetNodes(svr, dataConfigList, writeValues, token);
                // The one-second pause batches changes: several updates of one tag within a cycle
                // reach the node only as the newest. Cancellation during the delay ends the loop
                // by throwing from Task.Delay.
                await Task.Delay(TimeSpan.FromSeconds(1), token);
            }
        }

        /// <summary>
        /// 受信データから指定したアドレスに出力するための値を作る
        /// </summary>
        /// <param name="task"></param>
        /// <param name="result"></param>
        /// <param name="values"></param>
        private void GetWriteValue(OpcUaConfigTask task, out List<OpcUaConfigData> result, out IList<WriteValue> values, CancellationToken token)
        {
            // Both outputs start empty so callers get non-null lists even when the queue is empty
            // or an exception is logged below.
            result = new List<OpcUaConfigData>();
            values = new List<WriteValue>();

            try
            {
                var tmpQue = new List<TagData>();

                lock (syncObject)
                {
                    // The list is copied and removed in one locked step, so changes appended by
                    // ProcessChange afterwards go into a new list for the next cycle and none are
                    // lost between copy and removal.
                    if (messageQue.ContainsKey(task.id) && messageQue.TryGetValue(task.id, out var lstQue))
                    {
                        tmpQue.AddRange(lstQue);

                        _ = messageQue.TryRemove(task.id, out _);
                    }
                }

                if (tmpQue.Any())
                {
                    // Keeps, per tag name, the value with the latest Timestamp; e.g. A@t1=5,
                    // A@t2=7, B@t1=3 gives {A:7, B:3}. Grouping first makes names unique, so
                    // ToDictionary cannot hit duplicate keys.
                    var ddicRecv = tmpQue.GroupBy(p => p.Name)
                                         .Select(_ => _.OrderByDescending(p => p.Timestamp).First())
                                         .ToDictionary(p => p.Name, p => p.Value);
                    // Only configured entries whose name was received are kept, so tags with no
                    // matching dataVal entry are dropped. This list can be longer than values,
                    // because entries that fail conversion still stay in it.
                    result = task.dataVal.Where(p => ddicRecv.ContainsKey(p.name)).ToList();
                    foreach (var config in result)
                    {
                        if (token.IsCancellationRequested)
                            break;

                        if (ddicRecv.TryGetValue(config.name, out var value))
                        {
                            try
                            {
                                // A null type string throws inside TranslateType and is caught
                                // below like a conversion error, skipping just this entry.
                                var type = TranslateType(config.type);
                                // Convert throws on bad input, for instance 300 to Byte raises
                                // OverflowException and non-numeric text to Int32 raises
                                // FormatException; these are caught and logged per entry.
                                var vaue = ToVariant(value, type);

                                // An unsupported type name maps to BuiltInType.Null, for which
                                // ToVariant returns an unset Variant; the IsNull check drops such
                                // entries instead of writing them.
                                if (!vaue.IsNull)
                                {
                                    values.Add(new WriteValue
                                    {
                                        NodeId = UnifiedAutomation.UaBase.NodeId.Parse(config.address),
                                        AttributeId = Attributes.Value,
                                        Value = new DataValue { WrappedValue = vaue },
                                        UserData = config.name
                                    });
                                }
                            }
                            catch (Exception e)
                            {
                                // NodeId.Parse failures on a malformed address also land here, so
                                // one bad entry never blocks the others in the batch.
                                status.LogException(e, string.Format(Resources.LogVariantConvert, config.name, value));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed so the write loop keeps running; whatever was added to the
                // outputs before the failure is still returned.
                status.LogException(ex, Resources.LogGetWriteValueError);
            }
        }

        private void SetNodes(ServerHost svr, List<OpcUaConfigData> dataConfigList, IList<WriteValue> values, CancellationToken token)
        {
            try
            {
                // All values of the cycle go to the host in one call; an exception is logged and
                // the loop tries again with the next batch.
                svr.SetNodeValues(values);
                _ = Task.Delay(TimeSpan.FromMilliseconds(10), token);
            }
            catch (Exception ex)
            {
                status.LogException(ex, Resources.LogWriteToModule);
            }
        }

        /// <summary>
        /// 信用されていない証明書を受信したときのイベントハンドラです。
        /// </summary>
        public void Application_UntrustedCertificate(object sender, UntrustedCertificateEventArgs e)
        {
            //証明書を受け入れてローカルに保存する
            status.LogInformation(Resources.LogCertificateAccept, e.Certificate);
            // Every certificate that raises this event is accepted, and Persist asks the library
            // to store it.
            e.Accept = true;
            e.Persist = true;
        }

        /// <summary>
        /// OPCサーバでエンドポイントを公開している場合に、サーバの診断情報等を表示する
        /// </summary>
        /// <param name="svr"></param>
        internal void LogEndpointStatuses(ServerHost svr)
        {
            status.LogInformation(Resources.LogEndpointDump);

            // The header line is logged even when there is no server or application, in which case
            // nothing else follows.
            if (svr == null || svr.Application == null)
            {
                return;
            }

            foreach (var endpoint in svr.Application.Endpoints)
            {
                // This local name shadows the status field, which is why the logging calls below
                // use this.status.
                var status = svr.Application.GetEndpointStatus(endpoint);
                if (status.IsGood())
                {
                    // Good endpoints are logged as information and others as errors, each with the
                    // endpoint and its full status text.
                    this.status.LogInformation(Resources.LogEndpointDetail, endpoint, status.ToString(true));
                }
                else
                {
                    this.status.LogError(Resources.LogEndpointDetail, endpoint, status.ToString(true));
                }
            }
        }

        /// <summary>
        /// サーバを実行して、エンドポイントに問題がないかチェックする
        /// </summary>
        private bool CheckStartup(ServerHost svr)
        {
            // A missing server, application or endpoint list counts as a failed start.
            if (svr == null || svr.Application == null)
            {
                return false;
            }

            var endpoints = svr.Application.Endpoints;
            if (endpoints == null)
            {
                return false;
            }

            var atLeastOne = false;
            foreach (var endpoint in endpoints)
            {
                atLeastOne = true;

                //取得した情報がすべてGoodのときのみ、Trueを返す
                if (!svr.Application.GetEndpointStatus(endpoint).IsGood())
                {
                    //エンドポイントでエラーがあれば、追加のエンドポイント定義を確認すること
                    return false;
                }
            }
            // False when the endpoint list is empty, so at least one endpoint is required and all
            // of them must be good.
            return atLeastOne;
        }

        /// <summary>
        /// データ型文字列TOクラス変換関数
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static BuiltInType TranslateType(string type)
        {
            // The type name is lowercased before it is compared with the resource constants; two
            // pairs of names each map to the same type, and any unmatched name yields
            // BuiltInType.Null.
            switch (type.ToLower())
            {
                case Resources.DataTypeBool:
                case Resources.DataTypeBoolean:
                    return BuiltInType.Boolean;

                case Resources.DataTypeSbyte:
                    return BuiltInType.SByte;

                case Resources.DataTypeByte:
                    return BuiltInType.Byte;

                case Resources.DataTypeShort:
                    return BuiltInType.Int16;

                case Resources.DataTypeUshort:
                    return BuiltInType.UInt16;

                case Resources.DataTypeInt:
                    return BuiltInType.Int32;

                case Resources.DataTypeUint:
                    return BuiltInType.UInt32;

                case Resources.DataTypeFloat:
                    return BuiltInType.Float;

                case Resources.DataTypeLong:
                    return BuiltInType.Int64;

                case Resources.DataTypeUlong:
                    return BuiltInType.UInt64;

                case Resources.DataTypeDouble:
                    return BuiltInType.Double;

                case Resources.DataTypeString:
                case Resources.DataTypeStr:
                    return BuiltInType.String;

                default:
                    return BuiltInType.Null;
            }
        }

        /// <summary>
        /// 任意型データからVariant型へ変換するための処理
        /// 引数のsourceとtypeの組み合わせに従ってVariant型で返却
        /// </summary>
        /// <param name="source"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static Variant ToVariant(object source, BuiltInType targetType)
        {
            // Null and other unmatched types skip every case, leaving this default Variant.
            var ret = new Variant();

            switch (targetType)
            {
                case BuiltInType.Boolean:
                    ret = Convert.ToBoolean(source);
                    break;
                case BuiltInType.SByte:
                    ret = Convert.ToSByte(source);
                    break;
                case BuiltInType.Byte:
                    ret = Convert.ToByte(source);
                    break;
                case BuiltInType.Int16:
                    ret = Convert.ToInt16(source);
                    break;
                case BuiltInType.UInt16:
                    ret = Convert.ToUInt16(source);
                    break;
                case BuiltInType.Int32:
                    ret = Convert.ToInt32(source);
                    break;
                case BuiltInType.UInt32:
                    ret = Convert.ToUInt32(source);
                    break;
                case BuiltInType.Float:
                    ret = Convert.ToSingle(source);
                    break;
                case BuiltInType.Int64:
                    ret = Convert.ToInt64(source);
                    break;
                case BuiltInType.UInt64:
                    ret = Convert.ToUInt64(source);
                    break;
                case BuiltInType.Double:
                    ret = Convert.ToDouble(source);
                    break;
                case BuiltInType.String:
                    ret = Convert.ToString(source);
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// 各種設定登録処理
        /// </summary>
        private static void SetPlatformConfig(OpcUaConfigTask task)
        {
            // Built anew per task, with the base address taken from that task's port; the other
            // values are the same for every task.
            var configuration = new ConfigurationInMemory();

            //アプリケーション情報
            configuration.ApplicationName = Resources.ApplicationName;
            configuration.ApplicationUri = Resources.ApplicationUri;
            configuration.ApplicationType = UnifiedAutomation.UaSchema.ApplicationType.Server;
            configuration.ProductName = Resources.ApplicationName;

            //セキュリティ設定
            configuration.SetSecurity(PlatformUtils.CombinePath(Common.GetAppDataPath(Resources.ModuleName), Resources.PkiRootPath), Resources.PkiTrustedCertificationUri);

            //ベースアドレス（URL）を指定する
            configuration.BaseAddresses = new ListOfBaseAddresses();
            // The port is inserted into the OpcUriToken resource format to form the listening
            // address.
            var baseAddr = string.Format(Resources.OpcUriToken, task.port);
            configuration.BaseAddresses.Add(baseAddr);

            //サポートするセキュリティプロファイルを指定する
            configuration.SecurityProfiles = new ListOfSecurityProfiles();
            // Of the four profiles listed, only None and Basic256Sha256 are enabled, so clients
            // can connect unsecured or with that policy alone.
            configuration.SecurityProfiles.Add(new SecurityProfile
            {
                ProfileUri = Resources.SecurityPolicyUriNone,
                Enabled = true
            });

            configuration.SecurityProfiles.Add(new SecurityProfile
            {
                ProfileUri = Resources.SecurityPolicyUriBasic128Rsa15,
                Enabled = false // deprecated (SHA-1)
            });

            configuration.SecurityProfiles.Add(new SecurityProfile
            {
                ProfileUri = Resources.SecurityPolicyUriBasic256,
                Enabled = false // deprecated (SHA-1)
            });

            configuration.SecurityProfiles.Add(new SecurityProfile
            {
                ProfileUri = Resources.SecurityPolicyUriBasic256Sha256,
                Enabled = true
            });

            //トレース設定
            var traceSettings = new TraceSettings();
            // With the master switch off, the level, file and module settings below have no effect
            // until it is turned on; up to three backups of the trace file are kept.
            traceSettings.MasterTraceEnabled = false;
            traceSettings.DefaultTraceLevel = TraceLevel.Warning | TraceLevel.Debug;
            traceSettings.TraceFile = PlatformUtils.CombinePath(Common.GetAppDataPath(Resources.ModuleName), Resources.TraceFileDateTime, FilePathUtils.MakeValidFileName(configuration.ApplicationName) + Resources.TraceFileExtention);
            traceSettings.MaxLogFileBackups = 3;
            var moduleSettings = new List<ModuleTraceSettings>
            {
                new ModuleTraceSettings
                {
                    ModuleName = Resources.TraceFileModuleName,
                    TraceEnabled = true,
                },
                new ModuleTraceSettings
                {
                    ModuleName = Resources.TraceFileModuleApp,
                    TraceEnabled = true,
                },
            };
            traceSettings.ModuleSettings = moduleSettings.ToArray();
            configuration.Set(traceSettings);

            //起動時にサーバ証明書を自動生成する設定
            var installationSettings = new InstallationSettings();
            // Together with AutoCreateCertificate in ModuleBuilder, this lets the first start
            // create a certificate under the PKI path set above.
            installationSettings.GenerateCertificateIfNone = true;
            installationSettings.DeleteCertificateOnUninstall = true;
            configuration.Set(installationSettings);

            //サーバ情報
            var serverSettings = new ServerSettings()
            {
                ProductName = Resources.ApplicationName,
                DiscoveryRegistration = new DiscoveryRegistrationSettings()
                {
                    Enabled = false
                }
            };
            configuration.ServerSettings = serverSettings;

            // SetApplicationSettings is called only while the instance is stopped, so the first
            // task to start decides the shared settings.
            if (!ApplicationInstanceBase.Default.IsStarted)
            {
                ApplicationInstanceBase.Default.SetApplicationSettings(configuration);
            }
        }

        private static void SetIdentityToken(bool enableAnonymous, bool enableUserName)
        {
            // Changes the settings object the default instance already holds rather than this
            // task's local configuration, so it takes effect for whichever server is started next.
            ApplicationInstanceBase.Default.ApplicationSettings.ServerSettings.UserIdentity = new UserIdentitySettings()
            {
                //匿名ログオンを許可する
                EnableAnonymous = enableAnonymous,

                //ユーザー名/パスワードログオンを許可する
                EnableUserName = enableUserName
            };
        }
    }
}
