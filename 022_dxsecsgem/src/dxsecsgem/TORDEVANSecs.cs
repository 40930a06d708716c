/*
 * Polls SECS/HSMS equipment: each configured task opens one HSMS connection and, each time its
 * trigger fires, sends one message per data row and stores the reply as a tag. A row's data file
 * holds an XML message body whose ${name} placeholders are filled from a per-task buffer of
 * current tag values. RegisterContent must run before tags are subscribed, because it fills both
 * the buffer keys and the list of tag names to watch. ProcessOnTriggerData writes incoming tag
 * values into that buffer, and Read takes them from it when building each message. Every
 * connection is kept in deviceList so StopDevices can close them.
 */
using TORDEVAN;
using HslCommunication;
using HslCommunication.Secs;
using HslCommunication.Secs.Types;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace dxsecsgem
{
    /// <summary>
    /// SECS GEM 获取
    /// </summary>
    public class TORDEVANSecs : DXDriver<TORDEVANSecsConfig, TORDEVANSecsConfigTask, TORDEVANSecsConfigJson, TORDEVANSecsConfigTaskJson>
    {
        /// <summary>
        /// 默认类型
        /// </summary>
        protected override ModuleType DEFAULT_MODULETYPE => ModuleType.DATA_ACQUISITION;

        /// <summary>
        /// 默认插件名称
        /// </summary>
        protected override string DEFAULT_ADDINNAME => "TORDEVAN SECS GEM";
        /// <summary>
        /// Header of the generated CSV; the address and data columns become the row fields that
        /// Read parses and loads.
        /// </summary>
        protected override string CSV_DEFAULT_CONTENT => "disable,name,address,data,description\n";
        /// <summary>
        /// Task id to placeholder name to latest value text; keys come only from RegisterContent,
        /// so values for names not found in any data file are ignored.
        /// </summary>
        Dictionary<string, Dictionary<string, string>> buffer = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Distinct placeholder names across all tasks; these are the tag names subscribed to in
        /// ModuleBuilder.
        /// </summary>
        List<string> contentTags = new List<string>();
        /// <summary>
        /// Every connection created in StartTask, including ones whose connect failed.
        /// </summary>
        List<SecsHsms> deviceList = new List<SecsHsms>();
        /// <summary>
        /// 构造函数
        /// </summary>
        public TORDEVANSecs(CommandLineOption _cmdline, ILogger<TORDEVANSecs> _logger, IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime)
        {
            store = new Store(false);
        }



        protected override void ModuleBuilder(CancellationToken token)
        {

            // Must come first: the Register call below subscribes to whatever contentTags holds at
            // that moment.
            this.RegisterContent();
            tags.Register(contentTags, OnChangeEnum.OnChange);

            this.RunTaskAsync(token);

        }


        protected override void StopDevices()
        {
            // Closes every stored connection, whether or not it ever connected.
            deviceList.ForEach(d =>
            {
                d.ConnectClose();
            });
        }

        protected override void InitializeStartingObject()
        {
            base.InitializeStartingObject();

            // Both are emptied here because RegisterContent fills them with buffer.Add, which
            // throws on a task id that is already present.
            buffer = new Dictionary<string, Dictionary<string, string>>() { };
            contentTags = new List<string>() { };
        }


        #region regex content tag

        /// <summary>
        /// For each task, reads every row's data file, with the path taken relative to the working
        /// directory, and records each ${name} in it with an empty starting value. Rows with blank
        /// data are skipped. Two tasks with the same id make buffer.Add throw, and a missing file
        /// makes File.ReadAllText throw.
        /// </summary>
        private void RegisterContent()
        {
            var currDirectory = Directory.GetCurrentDirectory();
            config.task.ForEach(x =>
            {
                buffer.Add(x.id, new Dictionary<string, string>() { });
                x.dataVal.ForEach(t =>
                {
                    if (string.IsNullOrWhiteSpace(t.data))
                    {
                        return;
                    }
                    string content = File.ReadAllText(Path.Combine(currDirectory, t.data));
                    var matchs = RegexForTagName(content);
                    matchs.ForEach(contentTag =>
                    {
                        if (contentTag != null && contentTag != "")
                        {
                            // The indexer is used rather than Add, so a placeholder that repeats
                            // in one file or across rows of a task causes no error.
                            buffer[x.id][contentTag] = "";
                            if (!contentTags.Contains(contentTag))
                            {
                                contentTags.Add(contentTag);
                            }
                        }
                    });
                });
            });
        }

        /// <summary>
        /// Returns the name inside each ${name}, in order and with repeats. \w+ takes only letters,
        /// digits and underscore, so "${a-b}" is not matched. Example:
        /// "&lt;A&gt;${t1}&lt;/A&gt;&lt;B&gt;${t1}&lt;/B&gt;" gives ["t1", "t1"].
        /// </summary>
        private List<string> RegexForTagName(string str)
        {
            var matchs = Regex.Matches(str, @"\${(\w+)}");
            var contentTag = new List<string>();
            foreach (Match match in matchs)
            {
                contentTag.Add(match.Groups[1].Value);
            }
            return contentTag;
        }
        #endregion




        /// <summary>
        /// Incoming data updates the placeholder buffer of every enabled task in one of two ways,
        /// and then the base class handles the batch as usual.
        /// </summary>
        protected override void ProcessOnTriggerData(IEnumerable<TagData> data, string role)
        {
            data.ForEach(d =>
            {
                // An "onchange" value is JSON mapping tag names to lists of entries whose second
                // element is the value. For each key a task knows, the entries are applied in
                // order, so the last one wins. Example: {"t1":[[a,"20"],[b,"21"]]} leaves t1 at
                // "21".
                if (d.Name == "onchange")
                {
                    config.task.Where(x => x.enable).ForEach(x =>
                    {
                        if (buffer.ContainsKey(x.id))
                        {
                            var fd = JsonFile.DeserializeObject<Dictionary<string, List<List<dynamic>>>>(d.Value.ToString(), false);
                            foreach (KeyValuePair<string, List<List<dynamic>>> kvp in fd) {
                                if (buffer[x.id].ContainsKey(kvp.Key))
                                {
                                    foreach (var tf in kvp.Value)
                                    {
                                        buffer[x.id][kvp.Key] = tf[1].ToString();
                                    }
                                }
                            }
                        }
                    });
                }
                else if (this.contentTags.Contains(d.Name))
                {
                    // A match on one item scans the whole batch, not just that item, so every
                    // watched tag in the batch is copied. A batch with several watched items
                    // repeats the same copy once per item.
                    config.task.Where(x => x.enable).ForEach(x =>
                    {
                        if (buffer.ContainsKey(x.id))
                        {
                            foreach (var i in data)
                            {
                                if (buffer[x.id].ContainsKey(i.Name))
                                {
                                    buffer[x.id][i.Name] = i.Value.ToString();
                                }
                            }
                        }
                    });
                }
            });
            // Called for every batch, whether or not it changed the buffer.
            base.ProcessOnTriggerData(data, role);
        }

        protected override void IOBuilder(dynamic client, TORDEVANSecsConfigTask task, CancellationToken token)
        {
            // The client is the SecsHsms built in StartTask; each time the task trigger fires,
            // Read runs one full pass over the task's rows.
            SecsHsms secs = client;
            this.TriggerTask(task, token, () =>
            {
                Read(secs, task, token);
            });
        }


        protected override void InitializeLicense()
        {
            // A false result is only logged, and startup continues.
            if (HslCommunication.Authorization.SetAuthorizationCode("YOUR-HSL-AUTHORIZATION-CODE") == false)
            {
                status.LogError("Authorization failed! The current program only run for 8 hours every time it is started!");
            }
        }



        #region StartTask

        protected override bool StartTask(TORDEVANSecsConfigTask task, CancellationToken token)
        {
            try
            {
                // Splits task.url into host and port, with 5000 passed as the third argument.
                Common.ReadServerSetting(task.url, out string host, out int port, 5000);
                var secs = new SecsHsms(host, port);
                // A failed connect is logged but does not stop the task: the device is still
                // stored and scheduled, and the method returns true. Only an exception returns
                // false.
                var connOper = secs.ConnectServer();
                if (connOper.IsSuccess)
                {
                    status.LogSuccess((string)$"Successfully loaded SECS GEM {task.id} at URL: {task.url}.");
                }
                else
                {
                    status.LogError((string)$"Failed to load SECS GEM {task.id} at URL: {task.url}.");
                }

                deviceList.Add(secs);
                this.IOBuilder(secs, task, token);
            }
            catch (Exception ex)
            {
                status.LogError((string)$"Failed to start task with id {task.id}. {ex}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends one request per data row and, for each successful reply, stores its item values as
        /// text in the tag named by the row, stamped with local time. An exception ends the whole
        /// pass, so later rows go unread, and it is logged with the task id.
        /// </summary>
        protected void Read(SecsHsms secs, TORDEVANSecsConfigTask task ,  CancellationToken token)
        {
            try
            {
                var currDirectory = Directory.GetCurrentDirectory();
                task.dataVal.ForEach(x =>
                {
                    // Blank data gives empty content, which takes the fixed-body branch below.
                    string content = string.IsNullOrWhiteSpace(x.data) ? "" : File.ReadAllText(Path.Combine(currDirectory, x.data));
                    var contentTag = RegexForTagName(content);
                    var w = false;
                    byte s = 0x0;
                    byte f = 0x0;
                    // Address is S<stream>F<function> with an optional W, in any case. Example:
                    // "S1F3W" becomes "s1f3w", so w is true, and splitting on "f" gives ["s1",
                    // "3w"], so s is 1 and f is 3.
                    if (x.address.ToLower().Contains("w"))
                    {
                        w = true;
                    }
                    // With no "f", parts has one element and parts[1] throws; a number above 255
                    // makes byte.Parse throw.
                    var parts = x.address.ToLower().Split("f");
                    // 第一部分應該是"S03"
                    
                    s = byte.Parse(parts[0].ToLower().Replace("s",""));

                    // 第二部分應該是"F03W"
                    f = byte.Parse(parts[1].ToLower().Replace("w",""));

                    if (!string.IsNullOrWhiteSpace(x.data) && !string.IsNullOrWhiteSpace(content))
                    {
                        if (contentTag.Count > 0)
                        {
                            contentTag.ForEach(temp =>
                            {
                                // A placeholder with no buffer entry stays in the text as a
                                // literal ${name}.
                                if (buffer.ContainsKey(task.id) && buffer[task.id].ContainsKey(temp))
                                {
                                    var tag2 = "${" + temp + "}";
                                    // Values are inserted as they are, with every occurrence
                                    // replaced, so a value that contains < or & changes how the
                                    // XML below parses.
                                    content = content.Replace(tag2, buffer[task.id][temp]);
                                }
                            });
                        }
                        // The filled-in text must be one XML element; its SecsValue is sent with
                        // stream s, function f, and w as the last argument.
                        var xe = System.Xml.Linq.XElement.Parse(content);
                        OperateResult<SecsMessage> readResult = secs.ReadSecsMessage(s, f, new SecsValue(xe), w);
                        if (readResult.IsSuccess)
                        {
                            SecsValue value3 = readResult.Content.GetItemValues();
                            this.SetTag(x.name, DateTime.Now, value3.ToString());


                        }
                    }
                    else {
                        // Rows with no data file, or with a file that is blank, send this fixed
                        // single-element None body instead.
                        var xe = System.Xml.Linq.XElement.Parse("<None Length=\"1\" />");
                        OperateResult<SecsMessage> readResult = secs.ReadSecsMessage(s, f, new SecsValue(xe), w);
                        if (readResult.IsSuccess)
                        {
                            SecsValue value3 = readResult.Content.GetItemValues();
                            this.SetTag(x.name, DateTime.Now, value3.ToString());
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                status.LogError(task.id + ": " + ex.Message);
            }
        }
        #endregion

    }
}
