/*
 * Collects incoming tag values in a per-task buffer and, when a data entry's trigger fires, drains
 * the text buffered for that entry's content tag into a text file, a generated PDF, or an email
 * with file attachments. ModuleBuilder builds the buffer from the configuration, registers the tag
 * names for change notification and then calls RunTaskAsync; StartTask hands each task to
 * IOBuilder, which starts one background monitor per data entry. ProcessOnTriggerData fills the
 * buffer and feeds each entry's trigger object, while the three output methods empty it, all under
 * bufferLock. StopDevices flushes what is still buffered for enabled text tasks.
 */
using TORDEVAN;
using System.Threading.Tasks;
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;
using MailKit.Security;
using System.Linq;
using System.Data;
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Threading;
using MailKit.Net.Smtp;
using MailKit;
using Microsoft.Extensions.Hosting;
using System.Text.RegularExpressions;
using MoreLinq;

namespace dxforward
{
    public class TORDEVANForward : DXDriver<TORDEVANForwardConfig, TORDEVANForwardConfigTask, TORDEVANForwardConfigJson, TORDEVANForwardConfigTaskJson>
    {

        protected override ModuleType DEFAULT_MODULETYPE => ModuleType.forward;
        protected override string DEFAULT_ADDINNAME => "TORDEVAN Forward";
        protected override string CSV_DEFAULT_CONTENT => "disable,name,title,content,trigger,description\n";
        /// <summary>
        /// Outer key is the task id, inner key a tag name taken from a {name} placeholder in a
        /// content or attachment template. Each list holds values appended by ProcessOnTriggerData
        /// since the last drain. The dictionary shape is fixed in RegisterContent; only the lists
        /// change afterwards.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<string>>> buffer = new Dictionary<string, Dictionary<string, List<string>>>();
        /// <summary>
        /// Gets one entry per task that uses a name, so a tag name shared by two tasks appears
        /// twice.
        /// </summary>
        private List<string> contentTags = new List<string>();
        private readonly object bufferLock = new object();
        public TORDEVANForward(CommandLineOption _cmdline, ILogger<TORDEVANForward> _logger, IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime)
        {
            store = new Store(false, true);
        }

        /// <summary>
        /// RegisterContent must run before the first Register call because it is what fills
        /// contentTags. Only titles starting with "$" name a tag, e.g. "${fname}" registers
        /// "fname".
        /// </summary>
        protected override void ModuleBuilder(CancellationToken token)
        {
            RegisterContent();
            tags.Register(contentTags, OnChangeEnum.OnChange);
            tags.Register(config.task.SelectMany(x => x.dataVal).Where(t => t.title.StartsWith("$")).Select(t => RegexForTagName(t.title)).ToList(), OnChangeEnum.OnChange);
            RunTaskAsync(token);
        }

        /// <summary>
        /// Only text tasks are flushed here; text buffered for pdf or email tasks is left
        /// unwritten. SaveContentByTrigger writes nothing for an entry whose buffer list is empty.
        /// </summary>
        protected override void StopDevices()
        {
            config.task.Where(x => x.enable).ForEach(x =>
            {
                if (x.type == "text")
                {
                    foreach (var t in x.dataVal)
                    {
                        SaveContentByTrigger(x.id, x.url, t);
                    }
                }
            });
        }


        /// <summary>
        /// Both collections are recreated so that a rebuild starts empty; RegisterContent uses
        /// Dictionary.Add, which throws on a task id already present from an earlier build. The
        /// QuestPDF license is set here, before SavePDFByTrigger can generate a document.
        /// </summary>
        protected override void InitializeStartingObject()
        {
            base.InitializeStartingObject();
            buffer = new Dictionary<string, Dictionary<string, List<string>>>();
            contentTags = new List<string>();
            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Professional;
        }

        private void RegisterContent()
        {
            config.task.ForEach(x =>
            {
                // Dictionary.Add throws if two configured tasks share an id.
                buffer.Add(x.id, new Dictionary<string, List<string>>());
                x.dataVal.ForEach(t =>
                {
                    // Builds one buffer list per distinct content tag within the task, so several
                    // entries naming the same tag share a single list and whichever fires first
                    // drains it.
                    var tagName = RegexForTagName(t.content);

                    if (!buffer[x.id].ContainsKey(tagName))
                    {
                        buffer[x.id].Add(tagName, new List<string>());
                        contentTags.Add(tagName);
                    }

                });

                if(x.attach != null)
                {
                    foreach(var attach in x.attach)
                    {
                        // Each {name} in an attachment path also gets a buffer list. For example,
                        // "out/{file}" registers "file", whose buffered value SendEmailByTrigger
                        // later substitutes into the path.
                        foreach(Match match in Regex.Matches(attach, @"\{([^}]+)\}"))
                        {
                            var name = match.Groups[1].Value;
                            if (!buffer[x.id].ContainsKey(name))
                            {
                                buffer[x.id].Add(name, new List<string>());
                                contentTags.Add(name);
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// The pattern is greedy, so it captures from the first "{" to the last "}": "{a}-{b}"
        /// yields "a}-{b". A string without braces yields an empty name.
        /// </summary>
        private string RegexForTagName(string str)
        {
            return Regex.Match(str, "{(.*)}").Groups[1].Value;
        }

        /// <summary>
        /// Runs per incoming batch. An "onchange" item carries JSON mapping a tag name to a list of
        /// rows, and the second element of each row is buffered, e.g. {"t":[[x,"21"],[y,"22"]]}
        /// appends "21" and "22" to list "t". Other batches are buffered item by item, once per
        /// batch.
        /// </summary>
        protected override void ProcessOnTriggerData(IEnumerable<TagData> data, string role)
        {
            data.ForEach(d =>
            {
                if (d.Name == "onchange")
                {
                    config.task.Where(x => x.enable).ForEach(x =>
                    {

                        foreach (var t in x.dataVal)
                        {
                            // Every enabled task's triggers receive the whole batch, not just the
                            // changed item.
                            t.triggerObj.OnData(data.ToList());
                        }

                        if (buffer.ContainsKey(x.id))
                        {
                            // Keys that are not buffer tags of this task are skipped; a value too
                            // short to have a second element throws out of the handler.
                            foreach (var text in JsonFile.DeserializeObject<Dictionary<string, List<List<object>>>>((d.Value).ToString(), false))
                            {
                                if (buffer[x.id].ContainsKey(text.Key))
                                {
                                    lock (bufferLock)
                                    {
                                        foreach (var value in text.Value)
                                        {
                                            buffer[x.id][text.Key].Add(value[1].ToString());
                                        }
                                    }

                                }
                            }
                           
                        }

                    });
                }
                else if (contentTags.Contains(d.Name) && d == data.First(c => contentTags.Contains(c.Name))) // the batch once, at its first content tag
                {
                    // The check above is true only for the first content-tag item, so a batch with
                    // several content tags is appended once rather than once per item.
                    config.task.Where(x => x.enable).ForEach(x =>
                    {

                        foreach (var t in x.dataVal)
                        {
                            t.triggerObj.OnData(data.ToList());
                        }

                        if (buffer.ContainsKey(x.id))
                        {
                            data.ForEach(t =>
                            {
                                if (buffer[x.id].ContainsKey(t.Name))
                                {
                                    lock (bufferLock)
                                    {
                                        // Items whose names are not buffer keys of this task are
                                        // ignored, so each task buffers only the tags its own
                                        // templates use.
                                        buffer[x.id][t.Name].Add((t.Value).ToString());
                                    }
                                }
                            });
                        }

                    });
                }

            });

        }
        /// <summary>
        /// The type is compared case-insensitively, and any value other than "text" or "pdf" is
        /// handled as email. One monitor is started per data entry, each bound to the task's id and
        /// url.
        /// </summary>
        protected override void IOBuilder(object client, TORDEVANForwardConfigTask task, CancellationToken token)
        {
            if (task.type.ToLower() == "text")
            {
                task.dataVal.ForEach(x =>
                {
                    TriggerData(x, token, () =>
                    {
                        SaveContentByTrigger(task.id, task.url, x);
                    });
                });
            }
            else if (task.type.ToLower() == "pdf")
            {
                task.dataVal.ForEach(x =>
                {

                    TriggerData(x, token, () =>
                    {
                        SavePDFByTrigger(task.id, task.url, x);
                    });

                });

            }
            else
            {
                task.dataVal.ForEach(x =>
                {
                    TriggerData(x, token, () =>
                    {
                        SendEmailByTrigger(task, x);
                    });
                });
            }

        }

        /// <summary>
        /// Task.Run is not awaited, so the monitor runs on the thread pool and this method returns
        /// at once. Each time Monitor calls back, the output action runs on that thread,
        /// concurrently with ProcessOnTriggerData and other entries; this is why every buffer
        /// access takes bufferLock.
        /// </summary>
        protected void TriggerData(TORDEVANForwardConfigData data, CancellationToken token, Action behaviour)
        {
            Task.Run(() =>
            {
                data.triggerObj.Monitor(token, (trigger) =>
                {
                    behaviour?.Invoke();
                });
            });
        }

        /// <summary>
        /// Only exceptions thrown while IOBuilder schedules the monitors reach this catch; failures
        /// inside a running monitor are not reported through the return value.
        /// </summary>
        protected override bool StartTask(TORDEVANForwardConfigTask task, CancellationToken token)
        {
            try
            {
                IOBuilder(null, task, token);
               

                return true;
            }
            catch (Exception ex)
            {
                status.LogError($"Failed to start task with id {task.id}. {ex}");

                return false;
            }

        }

        /// <summary>
        /// Writes under url, or under the working directory when url is empty. The entry's buffered
        /// text is appended to a file named by the title or by a tag value.
        /// </summary>
        protected void SaveContentByTrigger(string id, string url, TORDEVANForwardConfigData t)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                    url = Directory.GetCurrentDirectory();

                string filePath = "";
                string tagName;

                // With a "$" title the file name is the current value of the named tag. If that
                // file already exists, "-yyyyMMdd-HHmmss" is added after the whole name, so
                // "log.txt" becomes "log.txt-" plus the timestamp and a new file is started. A
                // plain title always appends to the same file.
                if (t.title.StartsWith("$"))
                {
                    var tag = tags.Get(RegexForTagName(t.title));
                    filePath = url + Path.DirectorySeparatorChar + tag.Value?.ToString();
                    if (File.Exists(filePath))
                    {
                        string currentDateTime = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                        filePath = url + Path.DirectorySeparatorChar + tag.Value?.ToString() + "-" + currentDateTime;
                    }

                }
                else
                {
                    filePath = url + Path.DirectorySeparatorChar + t.title;
                }

                string textToAppend = "";
                tagName = RegexForTagName(t.content);

                // The values are joined without separators, and the list is cleared inside the
                // same lock so each value is written only once, even while ProcessOnTriggerData
                // keeps appending.
                if (buffer.ContainsKey(id) && buffer[id].ContainsKey(tagName))
                {
                    lock (bufferLock)
                    {
                        buffer[id][tagName].ForEach((x) =>
                        {
                            textToAppend += x;
                        });
                        buffer[id][tagName].Clear();
                    }
                }


                if (textToAppend != "")
                {

                    // The test is for the two characters backslash and n, not a newline. Each such
                    // marker becomes Environment.NewLine; the last piece gets no newline, so the
                    // next flush continues on that line.
                    if (textToAppend.Contains("\\n")) {
                        var lines = textToAppend.Split("\\n");
                        for (int j = 0; j < lines.Length; j++)
                        {
                            if (j != lines.Length - 1)
                                File.AppendAllText(filePath, lines[j] + Environment.NewLine);
                            else
                                File.AppendAllText(filePath, lines[j]);
                        }

                    }
                   else
                            File.AppendAllText(filePath, textToAppend);

                    // The "<name>.output" tag is set true and then false, both stamped now, and
                    // only when something was written.
                    var tagManual = t.name + ".output";
                    var tagDataOn = new TagData(tagManual, DateTime.Now, true);
                    var tagDataOff = new TagData(tagManual, DateTime.Now, false);

                    SetTag(tagDataOn);
                    SetTag(tagDataOff);
                }



            }
            catch (Exception ex)
            {
                status.LogError(t.name + ": " + ex.Message);
            }


        }

        /// <summary>
        /// Same file naming and buffer draining as SaveContentByTrigger. Each flush renders a
        /// complete new PDF instead of appending to an existing one.
        /// </summary>
        protected void SavePDFByTrigger(string id, string url, TORDEVANForwardConfigData t)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                    url = Directory.GetCurrentDirectory();

                string filePath = "";
                string tagName;

                if (t.title.StartsWith("$"))
                {
                    var tag = tags.Get(RegexForTagName(t.title));
                    filePath = url + Path.DirectorySeparatorChar + tag.Value?.ToString();
                    // Both forms are tested because ".pdf" is only added further down; a tag value
                    // without the extension could otherwise collide with an existing PDF.
                    if (File.Exists(filePath) || File.Exists(filePath + ".pdf"))
                    {
                        string currentDateTime = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                        filePath = url + Path.DirectorySeparatorChar + tag.Value?.ToString() + "-" + currentDateTime;
                    }

                }
                else
                {
                    filePath = url + Path.DirectorySeparatorChar + t.title;

                }
        
                // Case-insensitive, so "report.PDF" keeps its name while "report" becomes
                // "report.pdf".
                if(!filePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    filePath += ".pdf";
                }

                string textToAppend = "";
                tagName = RegexForTagName(t.content);

                if (buffer.ContainsKey(id) && buffer[id].ContainsKey(tagName))
                {
                    lock (bufferLock)
                    {
                        buffer[id][tagName].ForEach((x) => { textToAppend += x; });
                        buffer[id][tagName].Clear();
                    }
                }

                if (textToAppend != "")
                {
                    // Split always runs; text without the backslash-n marker becomes a single
                    // line.
                    var lines = textToAppend.Split("\\n");
     
                    // One page with a 30-point margin and a 10-point default font; each line
                    // becomes its own column item, and QuestPDF adds pages when the text
                    // overflows.
                    Document.Create(container =>
                    {
                        container.Page(page =>
                        {
                            page.Margin(30);
                            page.DefaultTextStyle(x => x.FontSize(10));

                            page.Content().Column(col =>
                            {
                                foreach (string text in lines)
                                {
                                    col.Item().Text(text);
                                }
                            });
                        });
                    }).GeneratePdf(filePath);

                    // The output pulse follows only a generated document.
                    var tagManual = t.name + ".output";
                    var tagDataOn = new TagData(tagManual, DateTime.Now, true);
                    var tagDataOff = new TagData(tagManual, DateTime.Now, false);

                    SetTag(tagDataOn);
                    SetTag(tagDataOff);
                }


            }
            catch (Exception ex)
            {
                status.LogError(t.name + ": " + ex.Message);
            }
        }


        /// <summary>
        /// Builds a MIME message from the task's addresses and the drained text, resolves
        /// attachment path templates, and sends it over SMTP only when the drained body is not
        /// blank.
        /// </summary>
        protected void SendEmailByTrigger(TORDEVANForwardConfigTask task, TORDEVANForwardConfigData t)
        {
            try
            {
                var path = Directory.GetCurrentDirectory();

                using var message = new MimeMessage();
                // Display names are the text before the first "@" of each address; the message
                // goes from uid to reply.
                string senderName = task.uid.Split("@")[0];
                string fromName = task.reply.Split("@")[0];

                message.From.Add(new MailboxAddress(senderName, task.uid));
                message.To.Add(new MailboxAddress(fromName, task.reply));

                // A "$" title takes the subject from the current value of the named tag.
                if (t.title.StartsWith("$"))
                {
                    var tag = tags.Get(RegexForTagName(t.title));
                    message.Subject = tag.Value.ToString();
                }
                else
                {
                    message.Subject = t.title;
                }

                string textToAppend = "";
                var tagName = RegexForTagName(t.content);

                if (buffer.ContainsKey(task.id) && buffer[task.id].ContainsKey(tagName))
                {
                    lock (bufferLock)
                    {
                        buffer[(task.id)][tagName].ForEach((x) => { textToAppend += x; });
                        buffer[(task.id)][tagName].Clear();
                    }
                }
                // Keeps the drained body before the header and footer are added; the send check
                // below uses it, so a header or footer alone never causes an email.
                var content = textToAppend;

                var builder = new Multipart("mixed");

                // In text format the header and footer files are read from the working directory
                // and joined to the body with "\n". Any other format sends the body as HTML,
                // without header or footer.
                if (task.format.ToLower() == "text")
                {
                    if (!string.IsNullOrWhiteSpace(task.header))
                    {
                        textToAppend = File.ReadAllText(path + Path.DirectorySeparatorChar + task.header) + "\n" + textToAppend;
                    }
                    if (!string.IsNullOrWhiteSpace(task.footer))
                    {
                        textToAppend = textToAppend + "\n" + File.ReadAllText(path + Path.DirectorySeparatorChar + task.footer);
                    }

                    builder.Add(new TextPart("plain") { Text = textToAppend });
                }
                else
                {
                    builder.Add(new TextPart("html") { Text = textToAppend });
                }


                if (task.attach != null)
                {
                    foreach (var att in task.attach)
                    {
                        // Pemetaan nama tag {name} dengan nilai dari buffer
                        string pattern = @"\$?\{([^}]+)\}";
                        // The optional "$" lets both "{name}" and "${name}" resolve from the
                        // buffer. Only the first buffered value is used, and the list is cleared
                        // even when it held more. These values are consumed here even if the email
                        // ends up not being sent.
                        string resolvedPath = Regex.Replace(att, pattern, match =>
                        {
                            string placeholder = match.Groups[1].Value; // Ambil nama tag dari {name}

                            // Cari nilai di dalam buffer
                            lock (bufferLock)
                            {
                                if (buffer.ContainsKey(task.id) &&
                                    buffer[task.id].ContainsKey(placeholder) &&
                                    buffer[task.id][placeholder].Count > 0)
                                {
                                    // Ambil nilai pertama dari buffer lalu kosongkan untuk mencegah duplikasi
                                    string replacement = buffer[task.id][placeholder][0];
                                    buffer[task.id][placeholder].Clear();
                                    return replacement;
                                }
                            }
                            return match.Value; // Jika tidak ditemukan, gunakan nilai asli {name}
                        });

                        // Pecah path menjadi direktori dan file menggunakan Path.GetDirectoryName dan Path.GetFileName
                        string? directory = Path.GetDirectoryName(resolvedPath);
                        // Directory.GetFiles treats this file name as a search pattern, so * and ?
                        // wildcards can match several files. Path.Combine returns its second
                        // argument when that is rooted, so absolute directories stay as they are.
                        // A missing directory adds no attachments without any error.
                        string? filePattern = Path.GetFileName(resolvedPath);

                        // Jika directory kosong, gunakan path saat ini
                        if (string.IsNullOrWhiteSpace(directory))
                        {
                            directory = path;
                        }
                        else
                        {
                            // Jika directory relatif, gabungkan dengan direktori kerja
                            directory = Path.GetFullPath(Path.Combine(path, directory));
                        }

                        // Pastikan direktori ada
                        if (Directory.Exists(directory))
                        {

                            // Temukan file yang cocok dengan pola (contoh: *.jpg)
                            var files = Directory.GetFiles(directory, filePattern);
                            // Every matching file is attached as base64 application/octet-stream
                            // under its own file name.
                            foreach (var file in files)
                            {

                                var attachment = new MimePart("application", "octet-stream")
                                {
                                    Content = new MimeContent(File.OpenRead(file), ContentEncoding.Default),
                                    ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                                    ContentTransferEncoding = ContentEncoding.Base64,
                                    FileName = Path.GetFileName(file)
                                };
                                builder.Add(attachment);


                            }
                        }
                    }


                }

                message.Body = builder;
                
                // With a blank drained body nothing is sent and no output pulse is raised.
                if (!string.IsNullOrWhiteSpace(content))
                {
                    using (var smtp = new SmtpClient())
                    {
                        // Pisahkan hostname dan port
                        string[] serverAndPort = task.url.Split(":");
                        // "tls" selects STARTTLS and "ssl" a TLS connection from the start, both
                        // case-insensitively; any other value connects unencrypted.
                        SecureSocketOptions secureSocketOptions = SecureSocketOptions.None;

                        if (task.security.ToLower() == "tls")
                        {
                            secureSocketOptions = SecureSocketOptions.StartTls;
                        }
                        else if (task.security.ToLower() == "ssl")
                        {
                            secureSocketOptions = SecureSocketOptions.SslOnConnect;
                        }


                        // Koneksi ke SMTP server
                        smtp.Connect(serverAndPort[0], int.Parse(serverAndPort[1]), secureSocketOptions);

                        // Autentikasi jika diperlukan
                        if (!string.IsNullOrWhiteSpace(task.pwd))
                        {
                            // Authentication happens only when a password is set, and the login
                            // name falls back to the sender address uid when user is blank.
                            string username = !string.IsNullOrWhiteSpace(task.user) ? task.user : task.uid;
                            smtp.Authenticate(username, task.pwd);
                        }

                        // Kirim email
                        smtp.Send(message);

                        // Putuskan koneksi
                        smtp.Disconnect(true);
                    }

                    // The output pulse follows only a completed send.
                    var tagManual = t.name + ".output";
                    var tagDataOn = new TagData(tagManual, DateTime.Now, true);
                    var tagDataOff = new TagData(tagManual, DateTime.Now, false);

                    SetTag(tagDataOn);
                    SetTag(tagDataOff);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged with the entry name and not rethrown to the caller.
                status.LogError(t.name + ": " + ex.Message);
            }
        }
    }
}
