/*
 * Runs configured HTTP requests and turns their responses into tags. ModuleBuilder calls
 * RegisterTriggerer, which sorts each task's triggers into interval timers, Quartz cron
 * expressions, tag-name triggers, or a one-time group. StartTask then starts monitors for the cron
 * and tag-triggered tasks. OnData removes license, config and command tags, and ProcessChange
 * buffers the remaining tag values in bodyBuffer before forwarding them to each task's trigger.
 * SendHttpRequest adds authentication, headers and a body filled from bodyBuffer; ParseJson
 * flattens the response into path-keyed values, and JsonWriteTag writes those values to tags and
 * to a CSV listing of keys.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace dxrestapicli
{
    public class REST_API_CLI_Module : TORDEVAN.DXDriver<RestApiCliConfig, RestApiCliConfigTask, RestApiCliConfigJson, RestApiCliConfigTaskJson>
    {
        protected override TORDEVAN.ModuleType DEFAULT_MODULETYPE => TORDEVAN.ModuleType.DRIVER_HTTP;
        protected override string DEFAULT_ADDINNAME => "REST API Client";
        /// <summary>
        /// Header row plus one empty quoted row, in the same name,type layout that JsonWriteTag
        /// writes.
        /// </summary>
        protected override string CSV_DEFAULT_CONTENT => "name,type\n\"\",\"\"";

        /// <summary>
        /// Stored by ModuleBuilder so ProcessTimer, which receives only its task as timer state,
        /// has a token for its requests and waits.
        /// </summary>
        private CancellationToken cancellation;

        public REST_API_CLI_Module(TORDEVAN.CommandLineOption _cmdline, ILogger<REST_API_CLI_Module> _logger, IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime)
        {

        }

        protected override void ModuleBuilder(CancellationToken token)
        {
            // Assigned before RegisterTriggerer creates timers, because a timer whose first tick
            // is due almost at once may reach ProcessTimer before anything else runs.
            cancellation = token;


            // Sets the cron and triggerbytag flags that StartTask checks, and fills TimerGroup and
            // starts its timers.
            RegisterTriggerer();

            base.ModuleBuilder(token);
        }



        /// <summary>
        /// Keeps every created Timer referenced for the module's lifetime; a System.Threading.Timer
        /// with no live reference can be garbage-collected and stop firing.
        /// </summary>
        List<Timer> timer = new List<Timer>();
        /// <summary>
        /// Shared update-file trigger, monitored from ProcessTimer and StartTask when config.update
        /// is configured.
        /// </summary>
        TORDEVAN.Trigger update = new TORDEVAN.Trigger();

        /// <summary>
        /// A name missing from valbuffer is reported as changed and returned before anything is
        /// stored. Otherwise the current value is compared with the buffered one using the given
        /// OnChangeEnum mode, and the buffer is overwritten only when they differ.
        /// </summary>
        private bool HasTagChanged(string name, List<TORDEVAN.TagData> src, TORDEVAN.OnChangeEnum Type)
        {
            if (!valbuffer.Any(b => b.Key == name)) return true;
            var currvalue = src.Where(x => x.Name == name).FirstOrDefault();
            var previousvalue = valbuffer.Where(b => b.Key == name).FirstOrDefault().Value;
            if (previousvalue == null || !previousvalue.Equals(currvalue, Type))
            {
                valbuffer[name] = currvalue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tasks whose trigger is blank, collected by ProcessTrigger.
        /// </summary>
        List<RestApiCliConfigTask> OneTimeExecGroup = new List<RestApiCliConfigTask>();
        Dictionary<string, RestApiCliConfigTask> TagOnChangeGroup = new Dictionary<string, RestApiCliConfigTask>();
        /// <summary>
        /// Pairs an interval in milliseconds with its task; one task appears once per numeric entry
        /// in its trigger list, so it can own several timers.
        /// </summary>
        List<KeyValuePair<int, RestApiCliConfigTask>> TimerGroup = new List<KeyValuePair<int, RestApiCliConfigTask>>();

        /// <summary>
        /// Last value seen per tag name, read and updated by HasTagChanged.
        /// </summary>
        Dictionary<string, TORDEVAN.TagData> valbuffer = new Dictionary<string, TORDEVAN.TagData>();
        /// <summary>
        /// Scratch list of cron expressions for the task currently being processed in
        /// RegisterTriggerer; it is replaced after each task so expressions don't carry over.
        /// </summary>
        List<string> cronExp = new List<string>();
        /// <summary>
        /// Latest value per tag name, filled by StoreBodyContent and read when request bodies are
        /// resolved and {name} placeholders are replaced.
        /// </summary>
        Dictionary<string, dynamic> bodyBuffer = new Dictionary<string, dynamic>();

        /// <summary>
        /// Makes sure only one request thread runs ParseJson and JsonWriteTag at a time, because
        /// JsonWriteTag updates TagChanged, registers tags and may create the CSV file.
        /// </summary>
        readonly object lockObj = new object();


        /// <summary>
        /// System tags are taken out in a fixed order (license, config, command) and removed from
        /// data, so only device tags reach ProcessChange.
        /// </summary>
        protected override void OnData(List<TORDEVAN.TagData> data, string topicSrc, string topicDst)
        {
            #region License Tag
            var localLicenseData = data.Where(x => TORDEVAN.Common.LicenseTags().Contains(x.Name));
            if (localLicenseData != null && localLicenseData.Any())
            {
                // ToList copies the lazy query first; removing from data while enumerating the
                // Where query directly would throw.
                localLicenseData.ToList().ForEach(x =>
                {
                    // A license stop is turned into a driver command tag with value 0 and handled
                    // like any received command; other license tags are only logged.
                    if (x.Name == "$sys.license.stop") ProcessCommand(new List<TORDEVAN.TagData>() { new TORDEVAN.TagData(TORDEVAN.Common.CommandTag(TORDEVAN.ModuleType.DRIVER), x.Timestamp, 0) });
                    else status.LogLicense(x.Name, x.Value.ToString());
                    data.Remove(x);
                });

            }
            #endregion

            #region Setting Tag
            List<string> configNames = new List<string>() { TORDEVAN.Common.ConfigTag(TORDEVAN.ModuleType.DRIVER) };
            var localConfigData = data.Where(x => configNames.Contains(x.Name));
            if (localConfigData != null && localConfigData.Any())
            {
                var localConfigList = localConfigData.ToList();
                ProcessSetting(localConfigList);
                localConfigList.ForEach(x =>
                {
                    data.Remove(x);
                });
            }
            #endregion

            #region Command Tag
            List<string> commandTags = new List<string>() { TORDEVAN.Common.CommandTag(TORDEVAN.ModuleType.DRIVER) };
            var localCommandData = data.Where(x => commandTags.Contains(x.Name));
            if (localCommandData != null && localCommandData.Any())
            {
                var localCommandList = localCommandData.ToList();
                ProcessCommand(localCommandList);
                localCommandList.ForEach(x =>
                {
                    data.Remove(x);
                });
            }
            #endregion

            #region Device Tag
            // Names containing '|' are dropped. The filter builds a new list, so the caller's list
            // is unchanged by this step.
            data = data.Where(x => !x.Name.Contains('|')).ToList();
            if (data.Any())
            {
                ProcessChange(data);
            }
            #endregion
        }

        /// <summary>
        /// Subscribes to every tag this module reacts to: trigger names, the driver config and
        /// command tags, and each task's id._stts and id._time tags.
        /// </summary>
        protected override void RegisterTags()
        {
            // Without a tag client or at least one task there is nothing to monitor, so
            // registration stops after logging.
            if (this.tags == null || !this.config.task.Any())
            {
                this.status.LogError("No setting configured.");
                return;
            }
            this.status.LogTrace("Setting up tag monitoring...");
            List<string> cronTags = new List<string>();

            //ADD CRON EXPRESSION TAGS
            foreach (var cf in this.config.task)
            {
                // For a list trigger, only non-empty entries that are not integers are added, so
                // ["5000","line1.temp"] adds just "line1.temp". A scalar trigger is added as it
                // is, numeric or not.
                if (cf.trigger is System.Collections.IList)
                {
                    foreach (var ci in (System.Collections.IList)cf.trigger)
                    {
                        if (!string.IsNullOrEmpty(ci.ToString()) && !int.TryParse(ci.ToString(), out _))
                            cronTags.Add(ci.ToString());
                    }
                    continue;
                }
                cronTags.Add(cf.trigger.ToString());
            }

            var configTags = new List<string>() { TORDEVAN.Common.ConfigTag(TORDEVAN.ModuleType.DRIVER) };
            var commandTags = new List<string>() { TORDEVAN.Common.CommandTag(TORDEVAN.ModuleType.DRIVER) };
            var sysMemberNames = new List<string>();

            this.config.task.ForEach(x =>
            {
                if (!string.IsNullOrEmpty(x.id))
                {
                    // These names match the status and timestamp tags that SendHttpRequest sets
                    // after a successful response.
                    sysMemberNames.Add(x.id + "._stts");
                    sysMemberNames.Add(x.id + "._time");
                }
            });



            var tagList = new List<string>();
            tagList.AddRange(cronTags);
            tagList.AddRange(configTags);
            tagList.AddRange(commandTags);
            tagList.AddRange(sysMemberNames);
            // All names are registered in one call with PassThrough.
            this.tags.Register(tagList, TORDEVAN.OnChangeEnum.PassThrough);
            this.status.LogSuccess("Successfully setup tag monitoring.");
        }

        /// <summary>
        /// The checks run in order: integer, valid Quartz cron expression, any other non-blank text
        /// (treated as a tag name), then blank. For example, "1000" becomes a 1000 ms timer, "0 0/5
        /// * * * ?" becomes a cron entry, "line1.temp" becomes a tag trigger, and "" goes to the
        /// one-time group.
        /// </summary>
        private void ProcessTrigger(RestApiCliConfigTask device, object trigger)
        {
            if (int.TryParse(trigger.ToString(), out int i))
            {
                TimerGroup.Add(new KeyValuePair<int, RestApiCliConfigTask>(i, device));
            }
            else if (Quartz.CronExpression.IsValidExpression(trigger.ToString()))
            {
                cronExp.Add(trigger.ToString());
            }
            else if (!string.IsNullOrWhiteSpace(trigger.ToString()))
            {
                // The tag trigger is registered and subscribed on the task's own triggerObj;
                // triggerbytag tells StartTask to monitor it.
                device.triggerObj.Register(trigger.ToString());
                device.triggerObj.Subscribe(this.tags);
                device.triggerbytag = true;
            }
            else if (string.IsNullOrWhiteSpace(trigger.ToString()))
            {
                OneTimeExecGroup.Add(device);
            }
        }

        private void RegisterTriggerer()
        {

            this.config.task.ForEach(x =>
            {
                // A list trigger is split so that one task can combine timers, cron expressions
                // and tag names.
                if (TORDEVAN.ParseAPI.IsList(x.trigger))
                {
                    foreach (var value in x.trigger as System.Collections.IEnumerable)
                    {
                        ProcessTrigger(x, value);
                    }
                }
                else
                {
                    ProcessTrigger(x, x.trigger);
                }

				// All cron expressions collected from this task are registered together on its
				// triggerObj, and cron marks the task for StartTask.
				if (cronExp.Any())
				{
				    x.triggerObj.Subscribe(this.tags);
					x.triggerObj.Register(cronExp.ToArray());
                    x.cron = true;
                    cronExp = new List<string>();
				}
			});


            foreach (var task in TimerGroup)
            {
                // Aligns ticks to multiples of the interval counted from midnight. At 10:00:02.300
                // (36,002,300 ms) with 5000 ms, count = ceil(7200.46) = 7201, next tick =
                // 36,005,000 ms, and delay = 2,700 ms. After that the timer repeats every 5000 ms.
                var count = Math.Ceiling(DateTime.Now.Subtract(DateTime.Today).TotalMilliseconds / task.Key);
                var nextTimeForTask = DateTime.Today.AddMilliseconds(count * task.Key);
                var delay = (long)(nextTimeForTask.Subtract(DateTime.Now)).TotalMilliseconds;
                // The task is passed as timer state, and ProcessTimer casts it back.
                timer.Add(new Timer(ProcessTimer, task.Value, delay, task.Key));
            }
        }

        private void ProcessSetting(List<TORDEVAN.TagData> data)
        {
            if (data == null) return;
            if (data.Any()) { }
        }

        /// <summary>
        /// Values are buffered before the triggers see the data, so a request fired by
        /// triggerObj.OnData builds its body from the values that just arrived. Exceptions are
        /// logged and not rethrown to OnData.
        /// </summary>
        private void ProcessChange(List<TORDEVAN.TagData> data)
        {
            if (data == null || !data.Any()) return;
            try
            {
                StoreBodyContent(data);
                this.config.task.ForEach((task) =>
                {
                    task.triggerObj.OnData(data);
                });

            }
            catch (Exception ex)
            {
                status.LogException(ex);
            }
        }

        /// <summary>
        /// A tag named "onchange" carries a JSON payload of many values; any other tag is stored
        /// under its own name.
        /// </summary>
        private void StoreBodyContent(List<TORDEVAN.TagData> data)
        {
            foreach (var content in data)
            {
                if (content.Name.Equals("onchange"))
                {
                    string payload = content.Value.ToString();
                    // The older format is a list of TagPayload items, each stored under src with
                    // value val.
                    if (TORDEVAN.ParseAPI.CheckIsPreviousFormat(payload))
                    {
                        foreach (var tagPayload in TORDEVAN.JsonFile.DeserializeObject<List<TORDEVAN.TagPayload>>(payload, false))
                        {
                            bodyBuffer[tagPayload.src] = tagPayload.val;
                        }
                        continue;
                    }

                    // The newer format maps a name to rows; the second element of the first row is
                    // stored. For example, {"a":[[x, 21.5]]} sets bodyBuffer["a"] to 21.5. Names
                    // with no rows, or whose first row has fewer than two elements, are skipped.
                    var bodyList = TORDEVAN.JsonFile.DeserializeObject<Dictionary<string, List<List<dynamic>>>>(payload, false);
                    foreach (var bodyContent in bodyList)
                    {
                            if (bodyContent.Value.Any() && bodyContent.Value[0].Count >= 2)
                            {
                                bodyBuffer[bodyContent.Key] = bodyContent.Value[0].ElementAt(1);
                            }
                    }
                }
                else
                    bodyBuffer[content.Name] = content.Value;
            }
        }

        /// <summary>
        /// async void because it is a TimerCallback. The whole body sits inside try/catch because
        /// an exception escaping an async void method cannot be observed by the Timer.
        /// </summary>
        private async void ProcessTimer(object state)
        {
            var device = (RestApiCliConfigTask)state;
            if (device == null) return;
            try
            {
                await SendHttpRequest(device, cancellation);
                // When an update source is configured, each tick also sets up a monitor on the
                // shared update trigger.
                if (this.config.update.configured)
                {
                    // register update file 
                    await Task.Run(async () =>
                    {
                        update.Monitor(cancellation, (trigger) =>
                        {
                            // Non-blank stored content is published as a raw "onchange" payload on
                            // the multi-publish topic; blank content is ignored.
                            var content = store.Read();
                            if (!string.IsNullOrWhiteSpace(content))
                            {
                                var data = new TORDEVAN.TagData("onchange", DateTime.Now, content);
                                this.tags.Set(data, new TORDEVAN.SetOption() { rawValueAsPayload = true, useMultipubTopic = true });
                            }
                        });

                        await Task.Delay(TimeSpan.FromMilliseconds(1), cancellation);
                    });
                }

            }
            catch (Exception ex)
            {
                status.LogException(ex);
            }
        }

        /// <summary>
        /// Only cron and tag-triggered tasks get a monitor here; interval tasks run from their
        /// Timers. The method returns true whatever the task type.
        /// </summary>
        protected override bool StartTask(RestApiCliConfigTask task, CancellationToken token)
        {
            if (task.cron || task.triggerbytag)
            {
                Task.Run(async () =>
                {
                    // Every time the trigger fires, the request is sent with the token StartTask
                    // received.
                    task.triggerObj.Monitor(token, async (trigger) =>
                    {
                        await SendHttpRequest(task, token);
                    });
                    if (this.config.update.configured)
                    {
                        update.Monitor(token, (trigger) =>
                        {
                            var content = store.Read();
                            if (!string.IsNullOrWhiteSpace(content))
                            {
                                var data = new TORDEVAN.TagData("onchange", DateTime.Now, content);
                                this.tags.Set(data, new TORDEVAN.SetOption() { rawValueAsPayload = true, useMultipubTopic = true });
                            }
                        });
                    }

                    await Task.Delay(TimeSpan.FromMilliseconds(1), token);
                });
            }

            return true;
        }

        protected override void StopDevices() { }
        protected override void IOBuilder(object client, RestApiCliConfigTask task, CancellationToken token) { }

        /// <summary>
        /// These property names match the JSON fields that GetAuthCode and AuthorizationGrantFlow
        /// deserialize.
        /// </summary>
        public class UserAuthenticatedResponse
        {
            public string code { get; set; }
            public string state { get; set; }
        }

        public class AccessTokenGrantedResponse
        {
            public string access_token { get; set; }
            public string token_type { get; set; }
            public int expires_in { get; set; }
            public string scope { get; set; }
            public string state { get; set; }
        }

        /// <summary>
        /// Every "$" is removed from the whole string after the matches are taken, so
        /// "${line1.temp}" and "{line1.temp}" both resolve. Each match, braces included, is
        /// replaced by the buffered value as text; for example, with bodyBuffer["line1.temp"] =
        /// 21.5 it becomes "21.5". A name with no buffered value leaves the placeholder and logs a
        /// debug message.
        /// </summary>
        string RegexForTagName(string str)
        {
            MatchCollection matches = Regex.Matches(str, @"{(.*)}");
            str = str.Replace("$", "");
            foreach (Match match in matches)
            {
                if (bodyBuffer.TryGetValue(match.Groups[1].Value, out dynamic tagValue))
                {
                    str = str.Replace(match.Value, tagValue.ToString());
                }
                else
                {
                    status.LogDebug("No data for namespace $" + match.Value + ".");
                }
            }
            return str;
        }

        /// <summary>
        /// isRetry limits the token-refresh retry in the WebException handler to a single extra
        /// attempt.
        /// </summary>
        async Task SendHttpRequest(RestApiCliConfigTask device, CancellationToken token, bool isRetry = false)
		{
            var url = device.url;
            if (!string.IsNullOrWhiteSpace(device.path))
            {
                // A path beginning with "http" replaces the base URL; any other path, such as
                // "/items", is appended to url.
                url = device.path.StartsWith("http") ? device.path : device.url + device.path;
            }
            // Captured before {accessToken} is substituted, so the protocol-error log shows the
            // placeholder form of the URL.
            var logUrl = url;

            status.LogDebug($"Task '{device.id}': {device.method.ToUpper()} {url}");
            HttpWebRequest webRequest = null;

            // authType is compared case-sensitively for "token" and "basic", and
            // case-insensitively for "anonymous".
            if (device.authType == "token")
            {
                // A token is requested only when none is cached on the task; the result, empty or
                // not, is stored on device for later calls.
                if (string.IsNullOrWhiteSpace(device.accessToken))
                {
                    status.LogDebug($"Task '{device.id}': requesting access token via authorization grant flow.");
                    string jsonAccessToken = AuthorizationGrantFlow(device.authID, device.authPassword, device.authURL, device.tokenURL);
                    device.accessToken = jsonAccessToken;
                    if (string.IsNullOrWhiteSpace(device.accessToken))
                    {
                        status.LogWarning($"Task '{device.id}': authorization grant flow returned empty access token.");
                    }
                }
                // The token goes into the URL when the URL contains the placeholder, and otherwise
                // into a Bearer header.
                if (url.Contains("{accessToken}"))
                {
                    url = url.Replace("{accessToken}", device.accessToken);
                    webRequest = (HttpWebRequest)HttpWebRequest.Create(url);
                }
                else
                {
                    webRequest = (HttpWebRequest)HttpWebRequest.Create(url);
                    webRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + device.accessToken);
                }

            }
            else if (device.authType == "basic")
            {
                webRequest = (HttpWebRequest)HttpWebRequest.Create(url);
                // The Basic header is added only when both ID and password are set; otherwise the
                // request goes out without Authorization.
                if (!string.IsNullOrWhiteSpace(device.authID) && !string.IsNullOrWhiteSpace(device.authPassword))
                {
                    byte[] authValues = Encoding.ASCII.GetBytes(device.authID + ":" + device.authPassword);
                    webRequest.Headers.Add(HttpRequestHeader.Authorization, "Basic " + Convert.ToBase64String(authValues));
                }
            }
            else if (device.authType.ToLower() == "anonymous" || (string.IsNullOrWhiteSpace(device.authID) && string.IsNullOrWhiteSpace(device.authPassword)))
            {
                webRequest = (HttpWebRequest)HttpWebRequest.Create(url);
                webRequest.Headers.Add("AuthType", "Anonymous");
            }
            else if (string.IsNullOrWhiteSpace(device.authType))
            {
                webRequest = (HttpWebRequest)HttpWebRequest.Create(url);
                // A blank authType with some credentials set lets the framework answer a server
                // challenge with NetworkCredential instead of sending a preset header.
                webRequest.Credentials = new NetworkCredential(device.authID, device.authPassword);
            }

            if (!string.IsNullOrWhiteSpace(device.reqAccept))
            {
                webRequest.Accept = device.reqAccept;
            }

            webRequest.Method = device.method.ToUpper();

            if (!string.IsNullOrWhiteSpace(device.contentType))
            {
                webRequest.ContentType = device.contentType;
            }

            // All three timeouts are 3000 ms; ReadWriteTimeout covers writing the body and reading
            // the response stream.
            webRequest.Timeout = 3000;
            webRequest.ReadWriteTimeout = 3000;
            webRequest.ContinueTimeout = 3000;

            // A header entry is either a JArray [name, value] or a "Name: value" string. The
            // string is split at the first colon only, so "X-Key: a:b" gives name "X-Key" and
            // value "a:b".
            device.header.ForEach(h =>
            {
                if (h.GetType().Name == "JArray")
                {
                    JArray jarray = (JArray)h;
                    webRequest.Headers.Add(((string)jarray[0]), ((string)jarray[1]));
                }
                if (h is string)
                {
                    var headerKeyPair = ((string)h).Split(":", 2);
                    webRequest.Headers.Add(headerKeyPair[0].Trim(), headerKeyPair[1].Trim());
                }
            });

            // Only POST and PUT get a body; other methods are sent without one.
            if ("POST" == webRequest.Method || "PUT" == webRequest.Method)
            {
                string tempBody = "";
                // The body text is read from a file only when it contains "/" and that file
                // exists; otherwise it is used as the body itself.
                if (device.body.Contains("/") && File.Exists(device.body))
                {
                    tempBody = File.ReadAllText(device.body);
                }
                else
                {
                    tempBody = device.body;
                }
                if (!string.IsNullOrWhiteSpace(tempBody))
                {
                    // TemplateResolver resolves the body first. Tag names are looked up in
                    // bodyBuffer (a missing name returns null), relative references resolve
                    // against the config file's folder, and resolver messages are mapped by level
                    // to error, warning or debug logs.
                    tempBody = TORDEVAN.TemplateResolver.Resolve(tempBody, tagName =>
                    {
                        if (!bodyBuffer.TryGetValue(tagName, out dynamic val))
                            return null;
                        return val?.ToString();
                    }, System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(cmdline.config)), (level, msg) =>
                    {
                        if (level == "error")
                            status.LogError(msg);
                        else if (level == "warn")
                            status.LogWarning(msg);
                        else
                            status.LogDebug(msg);
                    });
                    // Then any {name} placeholders that are left are filled from bodyBuffer.
                    tempBody = RegexForTagName(tempBody);
                    status.LogDebug("Resolved request body for " + device.id + ":\n" + tempBody);
                    byte[] yourBytes = Encoding.UTF8.GetBytes(tempBody);
                    // ContentLength is the UTF-8 byte count, not the character count; "é" is one
                    // character but two bytes.
                    webRequest.ContentLength = yourBytes.Length;
                    Stream newStream = webRequest.GetRequestStream();
                    newStream.Write(yourBytes, 0, yourBytes.Length);
                    newStream.Close();
                }
            }

            try
            {
                // FromAsync wraps BeginGetResponse and EndGetResponse in an awaitable Task.
                // HttpWebRequest reports 4xx and 5xx answers as a WebException with ProtocolError,
                // so those reach the catch block and not the status check below.
                HttpWebResponse webResponse = (HttpWebResponse)await Task.Factory.FromAsync<WebResponse>(webRequest.BeginGetResponse, webRequest.EndGetResponse, null);

                if ((int)webResponse.StatusCode >= 200 && (int)webResponse.StatusCode < 300)
                {
                    status.LogSuccess($"Task '{device.id}': {(int)webResponse.StatusCode} {webResponse.StatusCode}.");

                    using (Stream streamResponse = webResponse.GetResponseStream())
                    {

                        string TempResp = new StreamReader(streamResponse).ReadToEnd();
                        status.LogDebug($"Task '{device.id}': received {webResponse.StatusCode} ({webResponse.ContentType}), {TempResp.Length} bytes.");

                        // text/html is handed to the same JSON parser as application/json.
                        if (webResponse.ContentType.Contains("application/json") || webResponse.ContentType.Contains("text/html"))
                        {
                            var jsonData = new JsonPath.Node(TempResp, null);

                            var RespData = new Dictionary<string, string>();
                            lock (lockObj)
                            {
                                ParseJson(jsonData, "", RespData);
                                status.LogDebug($"Task '{device.id}': parsed {RespData.Count} field(s) from response.");
                                JsonWriteTag(config, device, RespData);
                            }
                        }
                        else if (webResponse.ContentType.Contains("text/plain"))
                        {
                            try
                            {
                                // Turns "key: value" lines into a JSON object. "a: 1\nb: 2\n" is
                                // trimmed to "a: 1\nb: 2", then {"a: 1","b: 2, then {"a": "1","b":
                                // "2, and finally {"a": "1","b": "2"}. Text that doesn't fit this
                                // shape fails to parse and is logged as a warning.
                                var endResult = TempResp.TrimEnd('\n');
                                endResult = "{\"" + endResult;
                                endResult = endResult.Replace("\n", "\",\"");
                                endResult = endResult.Replace(": ", "\": \"");
                                endResult += "\"}";
                                var jsonData = new JsonPath.Node(endResult, null);

                                var RespData = new Dictionary<string, string>();
                                lock (lockObj)
                                {
                                    ParseJson(jsonData, "", RespData);
                                    JsonWriteTag(config, device, RespData);
                                }
                            }
                            catch (Exception ex)
                            {
                                status.LogWarning($"Task '{device.id}': failed to parse text/plain response. {ex.Message}");
                            }
                        }
                        else
                        {
                            status.LogWarning($"Task '{device.id}': unsupported content type '{webResponse.ContentType}'. Expected application/json, text/html, or text/plain.");
                        }

                        // Status and time tags are set after any 2xx response, even when the
                        // content type was unsupported or the parse failed.
                        this.tags.Set(new TORDEVAN.TagData(device.id + "._stts", DateTime.Now, webResponse.StatusCode));
                        this.tags.Set(new TORDEVAN.TagData(device.id + "._time", DateTime.Now, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                    }
                }
                else
                {
                    status.LogError($"Task '{device.id}': unexpected status {webResponse.StatusCode}.");
                }
                webResponse.Close();

            }
            catch (WebException ex)
            {
                HttpWebResponse errResp = ex.Response as HttpWebResponse;

                // For token auth, a protocol error gets one fresh token and one retry with isRetry
                // set, so a failed retry doesn't start another refresh. Errors that are not
                // protocol errors are only logged.
                if (WebExceptionStatus.ProtocolError == ex.Status)
                {
                    status.LogError($"Task '{device.id}': HTTP {(errResp != null ? (int)errResp.StatusCode : 0)} {errResp?.StatusCode} from {logUrl}.");
                    if ("token" == device.authType && !isRetry)
                    {
                        status.LogWarning($"Task '{device.id}': token may have expired, retrying authorization grant flow.");
                        string jsonAccessToken = AuthorizationGrantFlow(device.authID, device.authPassword, device.authURL, device.tokenURL);
                        device.accessToken = jsonAccessToken;
                        if (!string.IsNullOrWhiteSpace(device.accessToken))
                        {
                            await SendHttpRequest(device, token, true);
                        }
                        else
                        {
                            status.LogError($"Task '{device.id}': failed to obtain new access token.");
                        }
                    }
                }
                else
                {
                    status.LogError($"Task '{device.id}': {ex.Status} - {ex.Message}");
                }

            }
            catch (Exception ex)
            {
                status.LogError($"Task '{device.id}': {ex.Message}");
            }
        }

        /// <summary>
        /// Two GET steps: the auth URL returns a code, and the token URL, filled with that code,
        /// returns access_token. All four inputs must be non-blank; otherwise, or when a step
        /// fails, the method returns an empty string.
        /// </summary>
        public string AuthorizationGrantFlow(string username, string password, string authURL, string tokenURL)
        {
            string JsonAccessToken = "";

            if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password) && !string.IsNullOrWhiteSpace(authURL) && !string.IsNullOrWhiteSpace(tokenURL))
            {
                var tempAuthURL = authURL;
                byte[] authValues = new byte[0];

                // Only one credential is placed into the auth URL: {clientID} if present,
                // otherwise {clientSecret}. With neither placeholder, both go into a Basic header.
                if (authURL.Contains("{clientID}"))
                {

                    tempAuthURL = authURL.Replace("{clientID}", username);
                }
                else if (authURL.Contains("{clientSecret}"))
                {

                    tempAuthURL = authURL.Replace("{clientSecret}", password);
                }
                else
                {
                    authValues = Encoding.ASCII.GetBytes(username + ":" + password);
                }

                HttpWebRequest AuthReq = (HttpWebRequest)HttpWebRequest.Create(tempAuthURL);

                if (authValues.Length > 0)
                {
                    AuthReq.Headers.Add(HttpRequestHeader.Authorization, "Basic " + Convert.ToBase64String(authValues));
                }

                string AuthCode;
                GetAuthCode(AuthReq, out AuthCode);

                if (string.IsNullOrWhiteSpace(AuthCode))
                {
                    status.LogError("Invalid credentials.");
                }

                if (!string.IsNullOrWhiteSpace(AuthCode))
                {

                    var tempTokenURL = tokenURL;
                    // In the token URL, each of the three placeholders is replaced independently
                    // when present.
                    if (tokenURL.Contains("{authCode}"))
                    {
                        tempTokenURL = tempTokenURL.Replace("{authCode}", AuthCode);
                    }
                    if (tokenURL.Contains("{clientID}"))
                    {
                        tempTokenURL = tempTokenURL.Replace("{clientID}", username);
                    }
                    if (tokenURL.Contains("{clientSecret}"))
                    {
                        tempTokenURL = tempTokenURL.Replace("{clientSecret}", password);
                    }

                    HttpWebRequest WebReq = (HttpWebRequest)HttpWebRequest.Create(tempTokenURL);
                    HttpWebResponse WebResp = (HttpWebResponse)WebReq.GetResponse();

                    // Only 200 OK yields a token; any other status leaves the empty string.
                    if (System.Net.HttpStatusCode.OK == WebResp.StatusCode)
                    {

                        using (Stream stream = WebResp.GetResponseStream())
                        {
                            var accessTokenGranted = JsonConvert.DeserializeObject<AccessTokenGrantedResponse>(new StreamReader(stream).ReadToEnd());
                            JsonAccessToken = accessTokenGranted.access_token;
                        }
                    }
                }
            }
            return JsonAccessToken;
        }

        /// <summary>
        /// Reads the code field of a JSON body from a 200 response. Other statuses, and any
        /// WebException (which covers 4xx and 5xx), give null.
        /// </summary>
        public void GetAuthCode(HttpWebRequest authRequest, out string authCode)
        {
            try
            {
                HttpWebResponse authResponse = (HttpWebResponse)authRequest.GetResponse();
                if (System.Net.HttpStatusCode.OK == authResponse.StatusCode)
                {
                    using (Stream stream = authResponse.GetResponseStream())
                    {
                        var userAuthenticated = JsonConvert.DeserializeObject<UserAuthenticatedResponse>(new StreamReader(stream).ReadToEnd());
                        authCode = userAuthenticated.code;
                        var newState = userAuthenticated.state;
                    }
                }
                else
                {
                    authCode = null;
                }
                authResponse.Close();
            }
            catch (WebException)
            {
                authCode = null;
            }
        }

        /// <summary>
        /// Flattens the JSON into path keys: object members are joined with "." and list items add
        /// "[i]". {"a":{"b":1},"c":[10,{"d":true}]} gives the keys "a.b", "c[0]" and "c[1].d". A
        /// top-level list gives keys that start with "[0]".
        /// </summary>
        private void ParseJson(JsonPath.Node jsData, string root, Dictionary<string, string> RespData)
        {
            if (jsData.IsList)
            {
                for (var i = 0; i < jsData.Count; i++)
                {
                    // A list nested directly in a list extends the path with another index, so the
                    // keys look like "[0][1]".
                    if (jsData.AsList[i].IsList)
                    {
                        string NewRoot = root + "[" + i.ToString() + "]";
                        ParseJson(jsData.AsList[i], NewRoot, RespData);
                    }
                    else
                    {
                        var currroot = root + "[" + i.ToString() + "]";
                        if (jsData.AsList[i].IsDictionary)
                        {
                            foreach (var node in jsData.AsList[i].Dictionary)
                            {
                                var newroot = currroot + "." + node.Key;
                                if (node.Value.IsDictionary || node.Value.IsList)
                                {
                                    ParseJson(node.Value, newroot, RespData);
                                }
                                else
                                {
                                    RespData.Add(newroot, node.Value);
                                }
                                newroot = string.Empty;
                            }
                        }
                        else
                        {
                            RespData.Add(currroot, jsData.AsList[i].Value.ToString());
                        }
                    }
                }
            }
            else if (jsData.IsDictionary)
            {
                foreach (var node in jsData.Dictionary)
                {
                    var currroot = string.IsNullOrEmpty(root) ? node.Key : root + "." + node.Key;
                    if (node.Value.IsDictionary || node.Value.IsList)
                    {
                        ParseJson(node.Value, currroot, RespData);
                    }
                    else
                    {
                        RespData.Add(currroot, node.Value);
                    }
                    currroot = string.Empty;
                }
            }
            else RespData.Add(root, jsData.Value.ToString());
        }

        /// <summary>
        /// Holds the most recent TagData per full tag name written by JsonWriteTag.
        /// </summary>
        Dictionary<string, TORDEVAN.TagData> TagChanged = new Dictionary<string, TORDEVAN.TagData>();
        /// <summary>
        /// Creates a CSV listing every flattened key the first time it runs, then writes a tag for
        /// each configured dataVal item that appears in the response. Values are converted to bool,
        /// then to double, and are otherwise kept as text. Finally the device.id tag gets the list
        /// of written names.
        /// </summary>
        private void JsonWriteTag(RestApiCliConfig config, RestApiCliConfigTask device, Dictionary<string, string> RespData)
        {
            var ItemTagNoName = new List<string>();
            var fullCfgPath = System.IO.Path.GetFullPath(cmdline.config);
            var dirForConfigFile = new DirectoryInfo(fullCfgPath).Parent;
            string csvFullFilePath;
            var strb = new StringBuilder();

            List<string> ItemNameListCSV = new List<string>();

            if (!string.IsNullOrWhiteSpace(device.id))
            {
                // The CSV sits next to the config file as configId.taskId.all.csv, or
                // configId.dx.all.csv when the task has no id.
                csvFullFilePath = dirForConfigFile + "/" + config.id + "." + device.id + ".all.csv";
            }
            else
            {
                csvFullFilePath = dirForConfigFile + "/" + config.id + ".dx.all.csv";
            }


            foreach (var node in RespData)
            {
                ItemNameListCSV.Add(node.Key);
            }

            string[] ItemNameStringCSV = ItemNameListCSV.ToArray();
            // Each key gets a trailing comma, so "a.b" becomes the line "a.b," with an empty type
            // column under the name,type header.
            strb.AppendLine(string.Join(",", new List<string>() { "name,type" }));
            for (var col = 0; col < ItemNameStringCSV.GetLength(0); col++)
            {
                strb.AppendLine(string.Join(",", new List<string>() { ItemNameStringCSV[col]+"," }));
            }


            // The file is written only when it doesn't exist yet, so it lists the keys of the
            // first response handled for this path.
            CsvForTagName(csvFullFilePath, strb);

            foreach (var item in device.dataVal)
            {
                if (RespData.ContainsKey(item.name))
                {
                    var iscfgIDnull = string.IsNullOrWhiteSpace(config.id);
                    var isdevIDnull = string.IsNullOrWhiteSpace(device.id);
                    var tempcfgID = "";
                    var tempdevID = "";
                    if (!iscfgIDnull) tempcfgID += config.id + ".";
                    if (!isdevIDnull) tempdevID += device.id + ".";

                    string itemName;
                    // Item names that start with an index drop the dots from the task id, so
                    // config "plant", task "meter" and item "[0].v" give "plant.meter[0].v", while
                    // item "a.b" gives "plant.meter.a.b".
                    if (item.name.StartsWith('['))
                    {
                        itemName = tempcfgID + tempdevID.Replace(".", "") + item.name;
                    }
                    else
                    {
                        itemName = tempcfgID + tempdevID + item.name;
                    }

                    // Tags are registered the first time they are seen, before they are set.
                    if (this.tags.Get(itemName, TORDEVAN.OnChangeEnum.PassThrough) == null)
                    {
                        this.tags.Register(itemName, TORDEVAN.OnChangeEnum.PassThrough);
                    }

                    string respValue;
                    RespData.TryGetValue(item.name, out respValue);
                    object val = respValue;
                    // "true" becomes a bool, and "21.5" becomes a double when the current culture
                    // parses it; anything else stays a string.
                    if (bool.TryParse(respValue, out bool bval))
                    {
                        val = bval;
                    }
                    else
                    {
                        if (double.TryParse(respValue, out double dval))
                        {
                            val = dval;
                        }
                    }
                    var datatag = new TORDEVAN.TagData(itemName, DateTime.Now, val);
                    this.SetTag(datatag);
                    ItemTagNoName.Add(itemName);

                    if (TagChanged.ContainsKey(itemName))
                    {
                        TagChanged[itemName].Value = datatag;
                    }
                    else
                    {
                        TagChanged.Add(itemName, datatag);
                    }
                }
            }


            var names = string.Join(", ", ItemTagNoName.ToArray());
            if (!string.IsNullOrWhiteSpace(device.id))
            {
                // Publishes a comma-separated list of the tag names written for this response
                // under the task id; tasks without an id skip this.
                this.tags.Set(new TORDEVAN.TagData(device.id, DateTime.Now, names));
            }
        }

        /// <summary>
        /// An existing file is left untouched, so later responses don't change the key listing.
        /// </summary>
        public void CsvForTagName(string filePath, StringBuilder outputCsv)
        {
            try
            {
                // Check if file already exists
                if (!File.Exists(filePath))
                    File.WriteAllTextAsync(filePath, outputCsv.ToString());
            }
            catch (Exception)
            {
                CsvForTagName(filePath, outputCsv);
            }
        }

    }
}
