using Mono.Options;
using System;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Linq;
using System.Collections.Generic;
using System.IO.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORDEVAN;

namespace dxrun;

internal sealed partial class ServiceBackend
{
    // ---- dx-config: the MQTT config-editing namespace ----
    // Editor -> dxrun: a request {op,path,content,baseHash,project,reqId,...}.
    // dxrun -> editor: a reply on xda.json://{project}.dxrun.{host}/{editor}/oncfg whose body is
    // {reqId,ok,...}; a rejected request is answered with {reqId,ok:false,reason}.

    private void HandleConfigMqtt(string editorSrc, TORDEVAN.EditRequest req, string? token, string projectPath)
    {
        if (!string.IsNullOrEmpty(req.hostId) && !string.Equals(req.hostId, HostId, StringComparison.Ordinal))
            return;

        string replyTopic =
            $"xda.json://{req.project}.dxrun.{HostId}/{editorSrc}/{CfgReplyTopic}";
        try
        {
            string? name = SafeName(req.project);
            if (name == null) { PublishConfigReply(replyTopic, new { reqId = req.reqId, ok = false, reason = "invalid project name." }); return; }

            // Every config op proceeds only with a valid DX Edit session token.
            if (!AuthorizeControl(token))
            {
                Log($"dx-config '{req.op}' from '{editorSrc}': rejected — no valid session token.");
                PublishConfigReply(replyTopic, new { reqId = req.reqId, ok = false,
                    reason = "unauthorized — open DX Edit via 'dxrun --open-editor'." });
                return;
            }

            // Confine to that project's folder.
            string dir = ResolveProjectDir(name, projectPath);
            // Only a dxrun project folder is editable/listable.
            if (!IsProjectFolder(dir))
            {
                PublishConfigReply(replyTopic, new { reqId = req.reqId, ok = false, reason = "no project '" + name + "'." });
                return;
            }
            string fk = ProjectStateFolder(dir);
            var cfg = new TORDEVAN.ConfigEditor(dir, TORDEVAN.Common.GetAppDataPath(Path.Combine("draft", fk)),
                TORDEVAN.Common.GetAppDataPath(Path.Combine("history", fk)),
                Path.Combine(_exeDir, "schema"),
                new[] { ".json", ".csv" }, 8L << 20);

            object reply = req.op switch
            {
                "index"    => new { reqId = req.reqId, ok = true, projects = EnrichedConfigIndex(dir) },
                "get"      => !cfg.IsReadableConfigFile(req.path)
                              ? (object)new { reqId = req.reqId, ok = false, reason = cfg.ReadNotAllowedReason(req.path) }
                              : new Func<object>(() => { // freshness: the from-disk file's mtime, so the editor can gate saves.
                                     var (txt, hsh) = cfg.ReadLive(req.path);
                                     string? mt = null;
                                     try { if (TORDEVAN.ConfigWriter.TryConfine(dir, req.path, out var fp2, out _) && File.Exists(fp2))
                                             { var wf = File.GetLastWriteTimeUtc(fp2); mt = wf.ToString("o"); } } catch { }
                                     if (req.pageSize > 0 && req.path != null && req.path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                                     { var (page, total) = TORDEVAN.ConfigEdit.SliceCsvPage(txt, req.pageSize, req.pageIdx);
                                       return (object)new { reqId = req.reqId, ok = true, hash = hsh, content = page, total, modtime = mt }; }
                                     return (object)new { reqId = req.reqId, ok = true, hash = hsh, content = txt, modtime = mt }; })(),
            // Returns the schema text for a file so the editor can bind typeahead at file-open time.
            "schema"   =>  new { reqId = req.reqId, ok = true, schema = new Func<string?>(() => {
                               string? sp = cfg.ResolveSchemaPath(req.path, req.content, req.owner);
                               if (sp == null) {
                                   bool isBase = req.path != null && req.path.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
                                   var own = isBase ? req.path : req.owner;
                                   string? mod = string.IsNullOrWhiteSpace(own) ? null : ReadModulesList(dir)
                                       .FirstOrDefault(r => string.Equals(r.name, own, StringComparison.OrdinalIgnoreCase))?.description;
                                   sp = cfg.SchemaPathForType(mod, isBase);
                               }
                               return sp != null && File.Exists(sp) ? File.ReadAllText(sp) : null;
                           })() },
            // The types a new project.dx row can name: the module executables installed in this folder.
            "types"    => new { reqId = req.reqId, ok = true, types = InstalledModuleTypes() },
            // The new-entry template for a module type: templates/<type>.json beside the executable.
            "defaults" => new Func<object>(() => {
                var mType = (req.content ?? "").Trim();
                if (mType.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) mType = mType.Substring(0, mType.Length - 5);
                if (!TORDEVAN.ConfigEdit.IsSafeModuleName(mType)) return (object)new { reqId = req.reqId, ok = false, reason = "invalid module type" };
                string tpl = Path.Combine(_exeDir, "templates", mType + ".json");
                return File.Exists(tpl) ? (object)new { reqId = req.reqId, ok = true, template = File.ReadAllText(tpl) }
                                        : (object)new { reqId = req.reqId, ok = false, reason = "no template for '" + mType + "'" };
            })(),
            "list-csv" => new Func<object>(() => { var csvs = new List<string>(); foreach (string f in Directory.EnumerateFiles(dir, "*.csv").OrderBy(x=>x,StringComparer.OrdinalIgnoreCase)) { string cn = Path.GetFileName(f); if (!cn.EndsWith(".all.csv",StringComparison.OrdinalIgnoreCase)) csvs.Add(cn); } return (object)new { reqId = req.reqId, ok = true, csvs }; })(),
            "save"     => cfg.SaveDraftValidated(req.path, req.content, req.owner) is var r
                              ? (object)new { reqId = req.reqId, ok = r.ok, hash = r.hash, errors = r.errors, reason = r.error }
                              : null!,
            // Read the live file's pre-image before the commit, so roles the new text drops can be tombstoned.
            "apply"    => new Func<object>(() => { string? preOld = null;
                                   try { preOld = cfg.ReadLive(req.path).Item1; } catch { }
                                   var ar = cfg.ApplyCommitValidated(null, req.path, req.content, req.baseHash, req.owner);
                                   // On success, re-publish the config index.
                                   if (ar.ok) { RepublishConfigIndex(name, dir); TombstoneRemovedRoles(dir, name, req.path, preOld, req.content); }
                                   return (object)new { reqId = req.reqId, ok = ar.ok, hash = ar.hash, errors = ar.errors, reason = ar.error }; })(),
            // Delete/rename a project file.
            "delete"   => new Func<object>(() => { var d = HandleDelete(dir, cfg, name, req.path, req.baseHash);
                                   if (d.ok) RepublishConfigIndex(name, dir);
                                   return (object)new { reqId = req.reqId, d.ok, reason = d.error }; })(),
            "rename"   => new Func<object>(() => { var d = HandleRename(dir, cfg, name, req.path, req.newPath, req.baseHash);
                                   if (d.ok) RepublishConfigIndex(name, dir);
                                   return (object)new { reqId = req.reqId, d.ok, reason = d.error }; })(),
            "svcstate" => HandleSvcState(dir, req.path, req.reqId),
            "start"    => (HandleStart(dir, req.path) is var sa ? (object)new { reqId = req.reqId, ok = sa.Item1, reason = sa.Item2 } : null!),
            "stop"     => (HandleStop(dir, req.path) is var so ? (object)new { reqId = req.reqId, ok = so.Item1, reason = so.Item2 } : null!),
            "restart"  => (HandleRestart(dir, req.path) is var sr ? (object)new { reqId = req.reqId, ok = sr.Item1, reason = sr.Item2 } : null!),
            // Per-module "start when Manager starts": a single write of the autostart column in project.dx.
            "setautostart" => new Func<object>(() => {
                var asv = string.Equals((req.content ?? "").Trim(), "true", StringComparison.OrdinalIgnoreCase) || (req.content ?? "").Trim() == "1";
                bool asok = SetModuleAutostart(dir, req.path, asv);
                return (object)new { reqId = req.reqId, ok = asok, autostart = asv, reason = asok ? null : "could not update autostart in project.dx." };
            })(),
            // Set or remove meta.name in the module's own json.
            "setmeta" => new Func<object>(() => {
                var mn = string.Equals((req.content ?? "").Trim(), "true", StringComparison.OrdinalIgnoreCase) || (req.content ?? "").Trim() == "1";
                var (mok, mwhy) = SetModuleMeta(dir, req.path, mn);
                string? mtime = null;
                if (mok) { RepublishConfigIndex(name, dir);
                    try { mtime = cfg.ReadLive(req.path).Item2; } catch { } } // the file changed: hand back its fresh value
                return (object)new { reqId = req.reqId, ok = mok, nametag = mn, reason = mok ? null : mwhy, modtime = mtime };
            })(),
            // A project.dx cell write from the editor's Modules panel (mode, verbose, disable).
            // A blank mode drops back to the module's own default.
            "setrow" => new Func<object>(() => {
                if (!TORDEVAN.ConfigWriter.TryConfine(dir, req.path, out _, out string rsrc))
                    return (object)new { reqId = req.reqId, ok = false, reason = rsrc };
                string? smode = null, sverb = null, sdis = null, serr = null;
                bool anyc = false, cok = true;
                try { // payload: {"mode":"service"|"console","verbose":"on"|"off"|"2","disable":"true"|"false"}
                    using var jd = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(req.content) ? "{}" : req.content);
                    var je = jd.RootElement;
                    if (je.TryGetProperty("mode", out var jm)) {
                        string mv = (jm.GetString() ?? "").Trim();
                        if (mv != "" && mv != "service" && mv != "console") { cok = false; serr = "invalid mode (expected service|console)."; }
                        else { anyc = true; cok &= SetModuleCell(dir, req.path, 3, mv); smode = mv; }
                    }
                    if (cok && je.TryGetProperty("verbose", out var jvv)) {
                        string vv = (jvv.GetString() ?? "").Trim();
                        if (Array.IndexOf(new[] { "", "on", "off", "0", "2", "true", "false" }, vv) < 0) { cok = false; serr = "invalid verbose value."; }
                        else { anyc = true; cok &= SetModuleCell(dir, req.path, 4, vv); sverb = vv; }
                    }
                    if (cok && je.TryGetProperty("disable", out var jdv)) {
                        string? dvv = (jdv.ValueKind == System.Text.Json.JsonValueKind.String ? jdv.GetString() : jdv.GetRawText())?.Trim().ToLowerInvariant();
                        if (dvv != "true" && dvv != "false") { cok = false; serr = "invalid disable value (expected true|false)."; }
                        else { anyc = true; cok &= SetModuleCell(dir, req.path, 0, dvv); sdis = dvv; }
                    }
                } catch (Exception ex) { cok = false; serr = "bad setrow payload: " + ex.Message; }
                if (cok && !anyc) { cok = false; serr = "no recognized cell (mode/verbose/disable)."; }
                return (object)new { reqId = req.reqId, ok = cok, mode = smode, verbose = sverb, disable = sdis,
                    note = cok ? "applies on the module's next start." : null, reason = cok ? null : (serr ?? "could not update project.dx.") };
            })(),
            // Add a single module row (its <leaf>.json) to the project's project.dx.
            "addmodule" => new Func<object>(() => {
                if (!TORDEVAN.ConfigWriter.TryConfine(dir, req.path, out _, out string asrc))
                    return (object)new { reqId = req.reqId, ok = false, reason = asrc };
                bool aok = AddModuleRow(dir, req.path);
                if (aok) RepublishConfigIndex(name, dir);
                return (object)new { reqId = req.reqId, ok = aok, reason = aok ? null : "could not add the module row to project.dx." };
            })(),
            // Change a module's project.dx type association (content = the type) and pair meta.name with it.
            "relink" => new Func<object>(() => {
                if (!TORDEVAN.ConfigWriter.TryConfine(dir, req.path, out _, out string rlsrc))
                    return (object)new { reqId = req.reqId, ok = false, reason = rlsrc };
                var (rlok, rlwhy, rlmeta, rltype) = RelinkModule(dir, req.path, req.content);
                string? rlmtime = null;
                if (rlok) { RepublishConfigIndex(name, dir);
                    if (rlmeta) try { rlmtime = cfg.ReadLive(req.path).Item2; } catch { } } // meta.name rewritten
                return (object)new { reqId = req.reqId, ok = rlok, type = rlok ? rltype : null, reason = rlok ? null : rlwhy, modtime = rlmtime };
            })(),
            // scriptlist: the *.js and *.txt file names in a project folder (the project root by default).
            // Never throws.
            "scriptlist" => new Func<object>(() => {
                var scripts = new List<string>();
                try {
                    string dirPath = string.IsNullOrWhiteSpace(req.path) ? "." : req.path;
                    if (TORDEVAN.ConfigWriter.TryConfine(dir, dirPath, out string? fullPath, out string? _) && fullPath != null && Directory.Exists(fullPath)) {
                        foreach (string f in Directory.EnumerateFiles(fullPath).OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) {
                            string fname = Path.GetFileName(f);
                            if (fname.EndsWith(".js", StringComparison.OrdinalIgnoreCase)
                             || fname.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                                scripts.Add(fname);
                        }
                    }
                } catch { }
                return (object)new { reqId = req.reqId, ok = true, csvs = scripts };
            })(),
            // scriptget: read a .js or .txt file's live content.
            // Returns {ok, content, modtime}. On missing file, returns {ok:false, not_found:true}.
            "scriptget" => new Func<object>(() => {
                var scriptCfg = new TORDEVAN.ConfigEditor(dir, TORDEVAN.Common.GetAppDataPath(Path.Combine("draft", fk)),
                    TORDEVAN.Common.GetAppDataPath(Path.Combine("history", fk)),
                    Path.Combine(_exeDir, "schema"),
                    new[] { ".js", ".txt" }, 8L << 20);
                if (!scriptCfg.IsReadableConfigFile(req.path))
                    return (object)new { reqId = req.reqId, ok = false, reason = "not an editable script (.js/.txt only)" };
                try {
                    var (content, modtime) = scriptCfg.ReadLive(req.path);
                    return (object)new { reqId = req.reqId, ok = true, content, modtime };
                } catch (FileNotFoundException) {
                    return (object)new { reqId = req.reqId, ok = false, not_found = true, reason = "file not found" };
                } catch (DirectoryNotFoundException) {
                    return (object)new { reqId = req.reqId, ok = false, not_found = true, reason = "file not found" };
                }
            })(),
            // scriptput: commit a .js or .txt file against its base hash. Returns {ok, modtime, reason}.
            "scriptput" => new Func<object>(() => {
                var scriptCfg2 = new TORDEVAN.ConfigEditor(dir, TORDEVAN.Common.GetAppDataPath(Path.Combine("draft", fk)),
                    TORDEVAN.Common.GetAppDataPath(Path.Combine("history", fk)),
                    Path.Combine(_exeDir, "schema"),
                    new[] { ".js", ".txt" }, 8L << 20);
                var d = scriptCfg2.ApplyCommitValidated(null, req.path, req.content, req.baseHash, null);
                return (object)new { reqId = req.reqId, ok = d.ok, modtime = d.hash, reason = d.error };
            })(),
            _ => (object)new { reqId = req.reqId, ok = false, reason = "unknown op" },
        };
            PublishConfigReply(replyTopic, reply);
        }
        catch (Exception ex)
        {
            PublishConfigReply(replyTopic, new { reqId = req.reqId, ok = false, reason = ex.Message });
            Log("dx-config " + (req?.op ?? "?") + ": " + ex.Message);
        }
    }

    // The configured service serving project config file `relPath` (relative to `dir`, or absolute) —
    // its name and current state, or (null, "NotInstalled").
    private (string? name, string state) FindServiceForConfig(string dir, string relPath)
    {
        string full;
        try { full = Path.GetFullPath(Path.Combine(dir, relPath ?? "")); }
        catch { return (null, "NotInstalled"); }
        foreach (var svc in BuildServiceInventory())
            if (svc.configPresent && !string.IsNullOrEmpty(svc.configFile))
                try { if (string.Equals(Path.GetFullPath(svc.configFile), full, StringComparison.OrdinalIgnoreCase)) return (svc.name, svc.state); }
                catch { }
        return (null, "NotInstalled");
    }

    // True when any running service has its config folder in this project folder.
    private bool ProjectAnyRunning(string dir)
    {
        string full;
        try { full = Path.GetFullPath(dir); }
        catch { return false; }
        foreach (var svc in BuildServiceInventory())
            if (IsRunningState(svc.state))
                try { if (!string.IsNullOrEmpty(svc.configDir) && string.Equals(Path.GetFullPath(svc.configDir), full, StringComparison.OrdinalIgnoreCase)) return true; }
                catch { }
        return false;
    }

    // Write ONE cell of this project's project.dx (the module list): set 0-indexed column `col` on the
    // row whose name (col 1) matches the target path's leaf filename. False when there's no row for it
    // or the write fails.
    private bool SetModuleCell(string dir, string relPath, int col, string value)
    {
        try
        {
            string listPath = Path.Combine(dir, ModulesListFile);
            if (!File.Exists(listPath)) return false;
            string cfgFile = Path.GetFileName(relPath ?? "");
            if (string.IsNullOrWhiteSpace(cfgFile)) return false;
            var lines = File.ReadAllLines(listPath).ToList();
            bool hit = false;
            for (int i = 0; i < lines.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                var f = SplitCsvLine(lines[i]);
                if (f.Count < 2 || string.Equals(f[1].Trim(), "name", StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(f[1].Trim(), cfgFile, StringComparison.OrdinalIgnoreCase)) continue;
                while (f.Count < 6) f.Add("");
                f[col] = value ?? "";
                lines[i] = string.Join(",", f.Select(x => CsvCell(x ?? "")));
                hit = true;
            }
            if (!hit) return false;
            File.WriteAllText(listPath, string.Join("\r\n", lines) + "\r\n");
            return true;
        }
        catch { return false; }
    }

    // Column 5 of the project.dx row = autostart.
    private bool SetModuleAutostart(string dir, string relPath, bool value)
        => SetModuleCell(dir, relPath, 5, value ? "true" : "false");

    // Set or remove meta.name in the module's own json. enable=true writes the existing meta.name, else
    // the project.dx-recorded type, else the json leaf's own filename; enable=false removes meta.name
    // (and an emptied meta object).
    private (bool ok, string? why) SetModuleMeta(string dir, string relPath, bool enable)
    {
        if (string.IsNullOrWhiteSpace(relPath) || !relPath.TrimEnd().EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            return (false, "meta.name applies to a module json.");
        if (!TORDEVAN.ConfigWriter.TryConfine(dir, relPath, out var full, out var why))
            return (false, why);
        if (!File.Exists(full)) return (false, "the module json does not exist.");
        try
        {
            var jf = JObject.Parse(File.ReadAllText(full));
            if (enable)
            {
                var have = (jf["meta"] as JObject)?["name"]?.ToString();
                if (string.IsNullOrWhiteSpace(have))
                {
                    string leaf = Path.GetFileName(full);
                    var row = ReadModulesList(dir).FirstOrDefault(r => string.Equals(r.name, leaf, StringComparison.OrdinalIgnoreCase));
                    have = string.IsNullOrWhiteSpace(row?.description) ? Path.GetFileNameWithoutExtension(full) : row!.description;
                }
                if (!TORDEVAN.ConfigEdit.IsSafeModuleName(have)) return (false, "the module type is not a valid name.");
                if (jf["meta"] is not JObject meta) { meta = new JObject(); jf["meta"] = meta; }
                meta["name"] = have;
            }
            else if (jf["meta"] is JObject meta) { meta.Remove("name"); if (!meta.HasValues) jf.Remove("meta"); }
            File.WriteAllText(full, jf.ToString(Formatting.Indented));
            return (true, null);
        }
        catch (Exception ex) { return (false, "could not update meta.name: " + ex.Message); }
    }

    // The installable module types: the executables in this manager's folder with a templates/<type>.json (exe-stem form),
    // never the manager or dxrun itself.
    private static List<string> InstalledModuleTypes()
        => (TORDEVAN.Common.IsWindows() ? Directory.EnumerateFiles(AppContext.BaseDirectory, "*.exe").Select(f => Path.GetFileNameWithoutExtension(f)!)
                                      : Directory.EnumerateFiles(AppContext.BaseDirectory).Select(f => Path.GetFileName(f)!)
                                         .Where(b => b != null
                                                     && b.IndexOf('.') < 0 && b != "createdump" && b != "run"))
            .Where(n => TORDEVAN.ConfigEdit.IsSafeModuleName(n) && File.Exists(Path.Combine(AppContext.BaseDirectory, "templates", n + ".json"))
                        && !string.Equals(n, "dxmanager", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(n, "dxrun", StringComparison.OrdinalIgnoreCase))
            // Name order.
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    // Change a module's project.dx type association (editor "Relink"): the row's module-type column
    // becomes the picked type, and a meta.name already present in the module json is set to it too.
    private (bool ok, string? why, bool meta, string? type) RelinkModule(string dir, string relPath, string? pickedType)
    {
        if (string.IsNullOrWhiteSpace(relPath) || !relPath.TrimEnd().EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            return (false, "relink applies to a module json.", false, null);
        string type = (pickedType ?? "").Trim();
        if (type.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) type = type.Substring(0, type.Length - 5);
        if (!TORDEVAN.ConfigEdit.IsSafeModuleName(type))
            return (false, "the picked type is not a valid name.", false, null);
        // The type must be an installed module.
        if (!InstalledModuleTypes().Any(t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase)))
            return (false, "the picked type is not an installed module.", false, null);
        if (!TORDEVAN.ConfigWriter.TryConfine(dir, relPath, out var full, out var why))
            return (false, why, false, null);
        if (!File.Exists(full))
            return (false, "the module json does not exist.", false, null);
        try
        {
            var jf = JObject.Parse(File.ReadAllText(full));
            var meta = jf["meta"] as JObject;
            bool taggedMeta = meta != null && !string.IsNullOrWhiteSpace(meta["name"]?.ToString());
            // 1. Set the project.dx row's module-type column to the picked type.
            if (!SetModuleCell(dir, relPath, 2, type))
            {
                // The row may not exist yet: add it, then set the picked type on it.
                EnsureModulesList(dir);
                AddModuleRow(dir, relPath);
                if (!SetModuleCell(dir, relPath, 2, type))
                    return (false, "could not record the module type in project.dx.", false, null);
            }
            // 2. Correct meta.name to the picked type — only when meta.name is present.
            if (taggedMeta)
            {
                meta!["name"] = type;
                File.WriteAllText(full, jf.ToString(Formatting.Indented));
            }
            return (true, null, taggedMeta, type);
        }
        catch (Exception ex) { return (false, "could not relink: " + ex.Message, false, null); }
    }

    // Add a single module row (the relPath leaf) to the project's project.dx, with its module type from
    // ModuleTypeFor. Idempotent.
    private bool AddModuleRow(string dir, string relPath)
    {
        try
        {
            string cfg = Path.GetFileName(relPath ?? "");                 // the serial ("blemachine.json")
            if (string.IsNullOrWhiteSpace(cfg)) return false;
            string mtype = ModuleTypeFor(dir, relPath);
            if (string.IsNullOrWhiteSpace(mtype)) return false;
            if (!TORDEVAN.ConfigEdit.IsSafeModuleName(mtype)) return false;
            EnsureModulesList(dir);
            if (ReadModulesList(dir).Any(m => string.Equals(m.name, cfg, StringComparison.OrdinalIgnoreCase)))
                return true;                                              // already present — nothing to do
            string path = Path.Combine(dir, ModulesListFile);
            var lines = File.ReadAllLines(path).ToList();
            // Seed the header if the file has none.
            if (lines.Count == 0 || !string.Equals(SplitCsvLine(lines[0]).ElementAtOrDefault(1)?.Trim(), "name", StringComparison.OrdinalIgnoreCase))
                lines.Insert(0, "disable,name,description,mode,verbose,autostart");
            lines.Add(string.Join(",", new[] { "false", cfg, mtype, "", "", "true" }.Select(CsvCell)));
            File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n");
            return true;
        }
        catch { return false; }
    }

    // A module's run mode: "console" when its project.dx row says so, else "service".
    private static string ResolveRunMode(string dir, string relPath)
    {
        var row = RowForConfig(dir, relPath);
        if (row == null || !string.Equals(row.mode, "console", StringComparison.OrdinalIgnoreCase)) return "service";
        return "console";
    }

    // project.dx row whose name column is this config file's leaf.
    private static ModuleRow? RowForConfig(string dir, string relPath)
    {
        string leaf = Path.GetFileName(relPath ?? "");
        foreach (var m in ReadModulesList(dir))
            if (string.Equals(m.name, leaf, StringComparison.OrdinalIgnoreCase)) return m;
        return null;
    }

    // The module TYPE for a config: the row's module-type column, else the name resolved from the
    // module json, else the file's own leaf.
    private static string ModuleTypeFor(string dir, string relPath)
    {
        var row = RowForConfig(dir, relPath);
        if (row != null && !string.IsNullOrWhiteSpace(row.description)) return row.description;
        try
        {
            string p = Path.Combine(dir, relPath ?? "");
            if (File.Exists(p))
            {
                string? t = TORDEVAN.ConfigEdit.ResolveModuleName(relPath, File.ReadAllText(p), dir, null);
                if (!string.IsNullOrWhiteSpace(t)) return t!;
            }
        }
        catch { }
        return Path.GetFileNameWithoutExtension(relPath ?? "");
    }
}
