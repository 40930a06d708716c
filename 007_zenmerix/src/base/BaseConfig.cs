/*
 * Abstract generic base that concrete config types derive from; each subclass implements Create to
 * build a DXConfig from a source object and its path, adding status messages to a list the caller
 * owns. The class only holds state: server list, id, meta settings, task list, and sets naming the
 * projects, custom servers, CSV files and task ids a config references. DXTask must have a
 * parameterless constructor, while DXJsonTask appears only in the constraint list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TORDEVAN
{
    /// <summary>
    /// DXConfig定義用のBaseConfigクラス(型はdxconfig.iniファイルで定義される)
    /// </summary>
    /// <typeparam name="DXConfig"></typeparam>
    /// <typeparam name="DXTask"></typeparam>
    /// <typeparam name="DXJsonTask"></typeparam>
    public abstract class BaseConfig<DXConfig, DXTask, DXJsonTask> : IConfig<DXConfig, DXTask> where DXConfig : IConfig<DXConfig, DXTask> where DXTask : IConfigTask<DXTask>, new() where DXJsonTask : BaseConfigTaskJson
    {
        /// <summary>
        /// msg is passed by ref, so an implementation may append to the caller's list or replace it
        /// outright.
        /// </summary>
        public abstract DXConfig Create(object src, string srcPath, ref List<StatusMessage> msg);	// iniファイルのlinesからconfigを作る; srcは一時的なもので抜くと死にます!

        public List<BaseConfigServer> servers { get; set; } = null;						// configのsever情報(共通)
        public string id { get; set; }                                                      // configID
        public BaseConfigMeta meta { get; set; } = null;                                    // metaデータ取得用設定
        public List<DXTask> task { get; set; } = null;                                      // configのtask情報

        /// <summary>
        /// These sets get no initializer here, so each stays null until something assigns it.
        /// </summary>
        public HashSet<string> projects { get; set; }                                       // config内で使用しているproject
        public HashSet<string> customServers { get; set; }                                  // config内で登録されたserverリスト
        public HashSet<string> csvList { get; set; }                                        // config内で使われているcsv
        public HashSet<string> taskIdList { get; set; }                                     // config内で使われているtaskIDリスト
        public HashSet<string> uniqueTaskIdList { get; set; }                                // taskIDでユニークな逆引き用taskIDリスト

        public bool IsDefault { get; set; } = false;                                        // true:default, false:custom
        public string path { get; set; } = null;
    }
}
