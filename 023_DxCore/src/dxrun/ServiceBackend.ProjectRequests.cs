/*
 * Serves the editor's project-management requests. Each request carries an op and is checked
 * against the session token, and ops that act on a named project also need a valid name. A switch
 * then dispatches the op: projects are created, listed, started, stopped, deleted and delisted,
 * orphan services are managed, certificates are imported, folders are added, blocked or browsed,
 * and the engine's broker servers are read or written. Every answer goes to one reply topic built
 * from the editor's source, mostly through Reply. Several branches judge success by searching the
 * text that RunProject or StopProject write into a StringWriter. A branch that leaves with break
 * reaches the trailing snapshot and watcher refresh, while a branch that returns skips it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace dxrun
{
  internal sealed partial class ServiceBackend
  {
    /// <summary>Handles a dx-project request from the editor and publishes the reply.</summary>
    private void HandleProjectMqtt(string editorSrc, DxProjectRequest req)
    {
      string replyTopic = $"xda.json://{editorSrc}/{ProjectDest}/{ProjReplyTopic}";
      // The outer try turns any exception thrown by a branch into a failure reply that carries the
      // exception message. That catch path does not run the snapshot and watcher refresh at the
      // end.
      try
      {
        // Every op requires the session token handed out by `dxrun --open-editor`.
        if (!AuthorizeControl(req.token))
        {
          // The op and source are logged before the rejection is sent. The method then returns
          // without running any op or the trailing refresh.
          Log($"dx-project '{req.op}' from '{editorSrc}': rejected — no valid session token.");
          // Reply takes the topic, the request id for correlation, the success flag, a message
          // used on success and an error used on failure. Failure replies pass null as the
          // message.
          Reply(replyTopic, req.reqId, false, null, "unauthorized — open DX Edit via 'dxrun --open-editor'.");
          return;
        }
        // The op is trimmed and lower-cased, so matching ignores case. A null op becomes empty and
        // matches no case: it fails the name check below unless a valid name was also sent, and
        // otherwise it lands in the default branch.
        string nameU = (req.op ?? "").Trim().ToLowerInvariant();
        // SafeName returns null for a name it rejects, and that null is what the next check tests.
        string name = SafeName(req.name);
        // The ops listed here take no project name from the request, so they skip the name check.
        // Every other op, including create, start, stop, delete, delist and the certificate ops,
        // needs a name that SafeName accepts.
        if (nameU != "list" && nameU != "services" && nameU != "svc" && nameU != "getengine" && nameU != "setengine"
            && nameU != "adopt" && nameU != "addpath" && nameU != "comports" && nameU != "browse" && nameU != "denyadd"
            && nameU != "delistcontainer" && name == null)
        {
          Reply(replyTopic, req.reqId, false, null, "invalid project name.");
          return;
        }

        switch (nameU)
        {
          case "create":
          {
            // A given path places the project outside the Projects root.
            bool outsideRoot = !string.IsNullOrWhiteSpace(req.path);
            // For create, any non-blank path puts the new project under that folder instead of the
            // Projects root. The same flag is later passed to RunProject as allowOutsideRoot.
            string parentDir;
            if (outsideRoot)
            {
              // ValidateExternalParent returns null for a location it refuses as system-protected.
              // Otherwise it returns the path that is used as the parent from here on.
              parentDir = ValidateExternalParent(req.path);
              if (parentDir == null)
              {
                Reply(replyTopic, req.reqId, false, null, "the chosen location is not allowed (a system-protected folder).");
                return;
              }
              // A parent that is already a registered container root is accepted as is. Any other
              // parent is refused when its normalized name clashes with an existing container or
              // project name.
              if (!IsRegisteredContainerRoot(parentDir) && ClashesExistingContainerName(parentDir, parentDir))
              {
                Reply(replyTopic, req.reqId, false, null, $"the location '{NormalizeContainerName(parentDir)}' clashes with an existing container/project name — pick a different folder.");
                return;
              }
              // The parent is allow-listed before the project is run, so the run below may write
              // outside the Projects root. The entry is added whether or not the run then
              // succeeds.
              AllowExternalRoot(parentDir);
            }
            else
              parentDir = ProjectsRoot();
            // Creating the parent is best effort here; a failure shows up later in the runner's
            // output.
            try { Directory.CreateDirectory(parentDir); } catch { /* best effort */ }
            // An existing folder with the same name is never reused, so create only ever starts
            // from a new folder.
            if (Directory.Exists(Path.Combine(parentDir, name)))
            {
              Reply(replyTopic, req.reqId, false, null, $"a folder '{name}' already exists at this location.");
              return;
            }
            // A blank port asks ProjectRunner for a web port, passing 80. A port string from the
            // request is passed on as given.
            string webPort = string.IsNullOrWhiteSpace(req.port) ? ProjectRunner.PickWebPort(80) : req.port;
            // RunProject writes its progress into this writer. The text is searched below to
            // decide success, and on failure it is returned as the error.
            var co = new StringWriter();
            RunProject(new DxRunCommand
            {
              verb = "run", name = name, configDir = Path.Combine(parentDir, name), cwd = parentDir,
              port = webPort, dxjson = req.dxjson, certs = req.certs, allowOutsideRoot = outsideRoot
            }, co);
            // Success is detected only by the phrase "started as a service" appearing in the
            // runner output. Any other wording in that output makes the reply a failure.
            bool created = co.ToString().Contains("started as a service");
            // The config index is republished only after a successful start, using the new project
            // folder parent/name.
            if (created) RepublishConfigIndex(name, Path.Combine(parentDir, name));
            // On failure the trimmed runner output becomes the error text, so the editor gets the
            // runner's own explanation.
            Reply(replyTopic, req.reqId, created, created ? $"Project '{name}' created and started (web port {webPort})." : null, created ? null : co.ToString().Trim());
            break;
          }

          case "list":
          {
            // list builds one group for the Projects root and one per container root. It replies
            // with the distinct project identities, the external added folders and those groups.
            var groupBuilder = new ProjectGroupBuilder();
            // Discovery and container scanning run first, so folders found on disk are scaffolded
            // and registered before any enumeration below reads the root or the registry.
            DiscoverAndScaffold();
            ScanContainerRoots();
            try
            {
              // First pass: collect project folders under the Projects root and registry paths
              // into a case-insensitive set. The set is used only to migrate legacy servers and
              // reconcile module servers in each folder before the listing is built.
              var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
              try
              {
                string root = ProjectsRoot();
                if (Directory.Exists(root))
                  foreach (var d in Directory.GetDirectories(root))
                    if (IsProjectFolder(d)) all.Add(d);
              }
              catch { /* enumeration is best-effort */ }
              // The registry is read under _regLock, the same lock the second pass holds while it
              // prunes and saves.
              try { lock (_regLock) foreach (var path in ReadRegistry().Values) if (!string.IsNullOrWhiteSpace(path)) all.Add(path); }
              catch { /* enumeration is best-effort */ }
              // Each folder gets migration before reconciliation. Because the whole pass sits in
              // one best-effort try, a throw here stops the pass for the folders not yet visited.
              foreach (var cfgDir in all) { MigrateLegacyServers(cfgDir); ReconcileModuleServers(cfgDir); }
            }
            catch { /* best effort */ }

            // Second pass: found maps each full path, with trailing separators trimmed, to its
            // project identity. Keys ignore case, so C:\P\A\ and c:\p\a count as one folder.
            groupBuilder.found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
              string root = ProjectsRoot();
              if (Directory.Exists(root))
                foreach (var d in Directory.GetDirectories(root))
                  if (IsProjectFolder(d)) groupBuilder.found[Path.GetFullPath(d).TrimEnd('\\', '/')] = ProjectIdentity(d);
            }
            catch { /* enumeration is best-effort */ }
            try
            {
              // A registry entry whose folder is still a project is added, unless the root scan
              // already holds that path, in which case the root scan's identity wins. An entry
              // whose folder is no longer a project is removed, and the registry is saved once,
              // only if something was removed.
              lock (_regLock)
              {
                var regMap2 = ReadRegistryPaths();
                bool regDirty = false;
                // ToList snapshots the map so that entries can be removed from regMap2 during the
                // loop.
                foreach (var kv in regMap2.ToList())
                {
                  if (IsProjectFolder(kv.Key))
                  {
                    string p = Path.GetFullPath(kv.Key).TrimEnd('\\', '/');
                    if (!groupBuilder.found.ContainsKey(p)) groupBuilder.found[p] = kv.Value;
                  }
                  else { regMap2.Remove(kv.Key); regDirty = true; }
                }
                if (regDirty) SaveRegistry(regMap2);
              }
            }
            catch { /* enumeration is best-effort */ }
            // Added project folders that live outside the Projects root.
            var containers = groupBuilder.found.Where(kv => IsRegisteredExternalFolder(kv.Key) && !IsUnderProjectsRoot(kv.Key)).Select(kv => kv.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The built-in Projects-root group always comes first. It holds the found entries that
            // MatchesProjectRoot accepts, and every container root then adds its own group through
            // BuildProjectGroup over the same found map.
            var groups = new List<Dictionary<string, object>>();
            // projRoot is set on the builder before either group-building call runs.
            groupBuilder.projRoot = ProjectsRoot();
            groups.Add(new Dictionary<string, object>
            {
              ["root"] = groupBuilder.projRoot,
              ["label"] = Path.GetFileName(groupBuilder.projRoot.TrimEnd('\\', '/')),
              ["builtin"] = true,
              ["projects"] = groupBuilder.found.Where(groupBuilder.MatchesProjectRoot).Select(kv => MakeProjectEntry(kv.Key, kv.Value)).ToList()
            });
            groups.AddRange(ContainerRoots().Select(groupBuilder.BuildProjectGroup));
            // The flat name list is de-duplicated case-insensitively, so two folders that share an
            // identity appear once in it.
            ReplyList(replyTopic, req.reqId, groupBuilder.found.Values.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), containers, groups);
            break;
          }

          case "services":
          {
            // The host's complete service set for the editor's Services screen.
            var inv = BuildServiceInventory();
            // Each inventory record is copied into a dictionary, so the key names of the reply are
            // fixed here. The reply is ok even when the inventory is empty.
            var oout = new List<Dictionary<string, object>>();
            foreach (var s in inv)
              oout.Add(new Dictionary<string, object>
              {
                ["name"] = s.name, ["exe"] = s.exe, ["project"] = s.project, ["cfg"] = s.cfg,
                ["state"] = s.state, ["configPresent"] = s.configPresent,
                ["configDir"] = s.configDir, ["orphan"] = s.orphan
              });
            Publish(replyTopic, JsonSerializer.Serialize(
              new { reqId = req.reqId, ok = true, services = oout }));
            break;
          }

          case "svc":
          {
            // Service verb: only for orphan services, never for a service that belongs to a project.
            string svcName = (req.service ?? "").Trim();
            // svc acts only on orphan services. A service that the inventory ties to a project is
            // refused and pointed at the project controls.
            string verb = (req.verb ?? "").Trim().ToLowerInvariant();
            // The service name is checked before it is interpolated into the sc or systemctl
            // arguments below.
            if (!SafeServiceName(svcName)) { Reply(replyTopic, req.reqId, false, null, "invalid service name."); break; }
            // The lookup ignores case and runs over a fresh inventory, so the orphan and config
            // state used is current at request time.
            var target = BuildServiceInventory().Find(s =>
              string.Equals(s.name, svcName, StringComparison.OrdinalIgnoreCase));
            if (target == null) { Reply(replyTopic, req.reqId, false, null, $"no service '{svcName}'."); break; }
            if (!target.orphan)
            {
              Reply(replyTopic, req.reqId, false, null,
                $"'{svcName}' belongs to a known project — use the project controls.");
              break;
            }
            switch (verb)
            {
              case "start":
                // A start is refused when the inventory reports the service's config missing.
                if (!target.configPresent)
                {
                  Reply(replyTopic, req.reqId, false, null, "config missing — this service cannot start.");
                  break;
                }
                // On Windows the start is issued through sc with the name quoted and then reported
                // as started. On other platforms, a non-zero systemctl exit becomes a failure
                // reply instead.
                if (TORDEVAN.Common.IsWindows()) RunSc($"start \"{svcName}\"");
                else { if (RunSystemctl("start", svcName) != 0) { Reply(replyTopic, req.reqId, false, null, $"could not start '{svcName}' — systemctl returned non-zero."); break; } }
                Reply(replyTopic, req.reqId, true, $"Service '{svcName}' started.", null);
                break;
              case "stop":
                if (TORDEVAN.Common.IsWindows()) RunSc($"stop \"{svcName}\"");
                else { if (RunSystemctl("stop", svcName) != 0) { Reply(replyTopic, req.reqId, false, null, $"could not stop '{svcName}' — systemctl returned non-zero."); break; } }
                Reply(replyTopic, req.reqId, true, $"Service '{svcName}' stopped.", null);
                break;
              case "remove":
              {
                // With deleteFolder, the service's own config folder goes too — unless it is a
                // managed project or a protected location.
                string foldNote = null;
                string foldDir = null;          // resolved + checked, pending the delete
                // With deleteFolder, the config folder is resolved and vetted before the uninstall
                // but deleted only after it succeeds. When a check fails, its reason goes into the
                // reply note and the service removal still goes ahead.
                if (req.deleteFolder)
                {
                  var (cfgP, cfgD, _cM) = ProbeServiceConfig(svcName);
                  string why = null;
                  // The checks run in order, and the first failure wins. The folder must exist and
                  // must not be a project or a registered external folder. It must not be the
                  // executable's folder or a bare drive root such as C:. On Linux it must pass
                  // confinement. Finally, it must be the directory that directly holds the
                  // service's config file.
                  if (string.IsNullOrWhiteSpace(cfgD) || !Directory.Exists(cfgD)) why = "config folder not found";
                  else if (IsProjectFolder(cfgD)) why = "the folder is a managed project";
                  else if (IsRegisteredExternalFolder(cfgD)) why = "the folder is a managed project";
                  else if (cfgD.TrimEnd('\\','/').Equals(_exeDir.TrimEnd('\\','/'), StringComparison.OrdinalIgnoreCase)
                        || cfgD.TrimEnd('\\','/').EndsWith(":")) why = "the folder is a protected location";
                  else if (!TORDEVAN.Common.IsWindows() && LinuxConfineProjectDir(cfgD, out _, false) != null) why = "the folder is a protected location or outside DX_PROJECTS_ROOT";
                  else if (string.IsNullOrWhiteSpace(cfgP) || Path.GetDirectoryName(cfgP) != cfgD) why = "the folder is not the service's own config folder";
                  if (why != null) foldNote = $"folder delete skipped: {why}";
                  else foldDir = cfgD;
                }
                // Windows uninstalls through the service installer. Elsewhere, the result of
                // RunDxserviceStop decides success.
                bool removed = TORDEVAN.Common.IsWindows()
                  ? TORDEVAN.ServiceInstaller.UninstallByName(svcName)
                  : RunDxserviceStop(svcName);
                // The folder is deleted recursively only when the service is gone and every check
                // passed. A failed delete is reported in the note but leaves the reply a success.
                if (removed && foldDir != null)
                {
                  try { Directory.Delete(foldDir, true); foldNote = "config folder deleted."; }
                  catch (Exception ex) { foldNote = $"folder delete failed: {ex.Message}"; }
                }
                // On failure the folder note is dropped and only the removal error is sent.
                Reply(replyTopic, req.reqId, removed,
                  removed ? $"Service '{svcName}' removed." + (foldNote != null ? " " + foldNote : "") : null,
                  removed ? null : $"could not remove '{svcName}'.");
                break;
              }
              // After an unknown verb is answered, the outer break that follows the inner switch
              // still runs the trailing refresh.
              default:
                Reply(replyTopic, req.reqId, false, null, $"unknown service verb '{verb}'.");
                break;
            }
            break;
          }

          case "adopt":
          {
            // Adopt an orphan service: turn its own config folder into a project and record it.
            string svcName = (req.service ?? "").Trim();
            // adopt repeats svc's name, orphan and config checks. It then requires the config file
            // to sit directly in a folder that is neither the executable's folder nor a drive
            // root.
            if (!SafeServiceName(svcName)) { Reply(replyTopic, req.reqId, false, null, "invalid service name."); break; }
            var target = BuildServiceInventory().Find(s =>
              string.Equals(s.name, svcName, StringComparison.OrdinalIgnoreCase));
            if (target == null) { Reply(replyTopic, req.reqId, false, null, $"no service '{svcName}'."); break; }
            if (!target.orphan)
            {
              Reply(replyTopic, req.reqId, false, null,
                $"'{svcName}' belongs to a known project — use the project controls.");
              break;
            }
            if (!target.configPresent) { Reply(replyTopic, req.reqId, false, null, "config missing — nothing to adopt."); break; }
            // ProbeServiceConfig yields the config file path and its folder, and that folder is
            // what becomes the project.
            var (cfgPath, cfgDir, cfgModule) = ProbeServiceConfig(svcName);
            string admit = null;
            if (string.IsNullOrWhiteSpace(cfgDir) || !Directory.Exists(cfgDir)) admit = "config folder not found";
            else if (cfgDir.TrimEnd('\\', '/').Equals(_exeDir.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
                  || cfgDir.TrimEnd('\\', '/').EndsWith(":")) admit = "the folder is a protected location";
            else if (string.IsNullOrWhiteSpace(cfgPath) || Path.GetDirectoryName(cfgPath) != cfgDir) admit = "the folder is not the service's own config folder";
            if (admit != null) { Reply(replyTopic, req.reqId, false, null, admit); break; }
            // The project name comes from the inventory's project field, not from the request, and
            // it must pass SafeName.
            string projName = SafeName(target.project);
            if (projName == null) { Reply(replyTopic, req.reqId, false, null, "the service's project name is not valid for a project."); break; }
            // Only folders outside the Projects root go through the allow-list, clash and registry
            // steps below.
            bool inRoot = IsUnderProjectsRoot(cfgDir);
            // A non-null result from ConfineExternalDir starts a two-step exchange, leading either
            // to a refusal or to an offer to allow-list a bounded location.
            if (!inRoot && ConfineExternalDir(cfgDir) != null)
            {
              string parent = ValidateExternalParent(cfgDir);
              if (parent == null)
              {
                Log($"adopt refused '{svcName}' at {cfgDir}: system-protected location.");
                Reply(replyTopic, req.reqId, false, null, "the folder is a system-protected location and cannot be adopted.");
                break;
              }
              // BoundedGrant gives the location that would be allow-listed for the validated
              // parent. This same value is shown to the user and later granted.
              string bounded = BoundedGrant(parent);
              // Without allow, the reply is a failure that carries canAdopt, the folder and the
              // proposed grant. Nothing is changed yet, and a repeat request with allow set
              // continues past this point.
              if (!req.allow)
              {
                Log($"adopt '{svcName}' out-of-root at {cfgDir}: offering Allow & Adopt (would allow {bounded}).");
                Publish(replyTopic, JsonSerializer.Serialize(new Dictionary<string, object>
                {
                  ["reqId"] = req.reqId, ["ok"] = false, ["error"] = "the folder is outside your allowed locations.",
                  ["canAdopt"] = true, ["folder"] = cfgDir, ["grant"] = bounded
                }));
                break;
              }
              // With allow set, the bounded grant is allow-listed and logged before adoption
              // continues.
              AllowExternalRoot(bounded);
              Log($"adopt: user-authorized widen — allow-listed {bounded} for '{svcName}'.");
            }
            // A folder that is not yet a project is scaffolded under the service's project name.
            // If it still is not a project afterwards, no module config was found to build one
            // from.
            if (!IsProjectFolder(cfgDir)) ScaffoldDiscoveredProject(cfgDir, projName);
            if (!IsProjectFolder(cfgDir))
            {
              Reply(replyTopic, req.reqId, false, null, "no module config found — nothing to adopt.");
              break;
            }
            // An external folder is refused when its parent clashes with a container or project
            // name, unless that parent is a registered container. Otherwise it is recorded under
            // its identity; in-root folders are not recorded here.
            if (!inRoot)
            {
              string parentDir = Path.GetDirectoryName(cfgDir);
              if (!IsRegisteredContainerRoot(parentDir) && ClashesExistingContainerName(parentDir, parentDir))
              {
                Reply(replyTopic, req.reqId, false, null, $"the parent folder '{NormalizeContainerName(parentDir)}' clashes with an existing container/project name — pick a different location.");
                break;
              }
              RecordProject(ProjectIdentity(cfgDir), cfgDir);
            }
            Log($"adopt: '{svcName}' -> project '{projName}' at {cfgDir}{(inRoot ? " (in-root)." : " (external, recorded).")}");
            Reply(replyTopic, req.reqId, true, $"Project '{projName}' adopted.", null);
            break;
          }

          case "start":
          {
            // start resolves the folder from the name and an optional project path. A missing
            // folder is refused with return, which skips the trailing refresh.
            string cfgDir = ResolveProjectDir(name, req.projectPath);
            if (!Directory.Exists(cfgDir))
            {
              Reply(replyTopic, req.reqId, false, null, $"no project '{name}' to start.");
              return;
            }
            var so = new StringWriter();
            // As in create, configDir is the project folder and cwd is its parent. The request
            // port is passed on unchanged, even when it is null or blank.
            RunProject(new DxRunCommand { verb = "run", name = name, configDir = cfgDir, cwd = Path.GetDirectoryName(cfgDir), port = req.port }, so);
            // Success uses the same "started as a service" phrase test as create, and on success
            // the config index is republished.
            bool started = so.ToString().Contains("started as a service");
            if (started) RepublishConfigIndex(name, cfgDir);
            Reply(replyTopic, req.reqId, started, started ? $"Project '{name}' started." : null, started ? null : so.ToString().Trim());
            break;
          }

          case "stop":
          {
            // stop does not check that the folder exists; whether anything stopped is read from
            // StopProject's output alone.
            string cfgDir = ResolveProjectDir(name, req.projectPath);
            var so = new StringWriter();
            StopProject(new DxRunCommand { verb = "stop", name = name, configDir = cfgDir, cwd = Path.GetDirectoryName(cfgDir) }, so);
            // Success is the word "stopped" anywhere in the output. On success the retained
            // config-index topic is overwritten with an empty payload.
            bool stopped = so.ToString().Contains("stopped");
            if (stopped) PublishRetained(ConfigIndexTopic(name, cfgDir), "");
            Reply(replyTopic, req.reqId, stopped, stopped ? $"Project '{name}' stopped." : null, stopped ? null : so.ToString().Trim());
            break;
          }

          case "setconn":
          {
            // Update a project's connection (dx.json and its certificates).
            string cfgDir = ResolveProjectDir(name, req.projectPath);
            // setconn needs an existing project folder and non-blank dx.json content. Either
            // failure returns and skips the trailing refresh.
            if (!Directory.Exists(cfgDir))
            {
              Reply(replyTopic, req.reqId, false, null, $"no project '{name}' to update.");
              return;
            }
            if (string.IsNullOrWhiteSpace(req.dxjson))
            {
              Reply(replyTopic, req.reqId, false, null, "no connection content to write.");
              return;
            }
            var conny = new StringWriter();
            // The writer's text is kept as detail. Success is judged by dx.json existing in the
            // folder after the write; the detail is appended to the success message or used as the
            // error.
            WriteProjectConnection(cfgDir, req.dxjson, req.certs, conny);
            string detail = conny.ToString().Trim();
            bool wrote = File.Exists(Path.Combine(cfgDir, "dx.json"));
            Reply(replyTopic, req.reqId, wrote,
              wrote ? $"Connection updated for '{name}'." + (detail.Length > 0 ? " " + detail : "") : null,
              wrote ? null : (detail.Length > 0 ? detail : "could not write dx.json"));
            break;
          }

          case "setcert":
          {
            // Import the manager certificate (.pfx, re-exported) or the CA certificate into
            // <project>/certs/ and answer with the stored path.
            string cfgDir = ResolveProjectDir(name, req.projectPath);
            if (!Directory.Exists(cfgDir))
            {
              Reply(replyTopic, req.reqId, false, null, $"no project '{name}' to update.");
              return;
            }
            // Blank content is refused first. The base64 text is then capped by length before
            // decoding, so an oversized payload is refused without allocating the decoded bytes.
            if (string.IsNullOrWhiteSpace(req.contentB64))
            {
              Reply(replyTopic, req.reqId, false, null, "no certificate content to import.");
              return;
            }
            // Cap the encoded text before decoding it.
            if (req.contentB64.Length > 88404)
            {
              Reply(replyTopic, req.reqId, false, null, $"certificate is over {64} KB.");
              return;
            }
            byte[] rawCert;
            try { rawCert = Convert.FromBase64String(req.contentB64); }
            catch { Reply(replyTopic, req.reqId, false, null, "certificate content is not valid base64."); return; }
            // The decoded bytes are checked again: empty content or more than 65536 bytes, the 64
            // KB named in the messages, is refused.
            if (rawCert.Length == 0 || rawCert.Length > 65536)
            {
              Reply(replyTopic, req.reqId, false, null, $"certificate is empty or over {64} KB.");
              return;
            }
            // A kind of "ca", trimmed and in any case, stores the decoded bytes unchanged as
            // ca.crt. Any other kind is treated as a .pfx.
            bool isCa = string.Equals((req.kind ?? "").Trim(), "ca", StringComparison.OrdinalIgnoreCase);
            byte[] bytes;
            if (isCa) bytes = rawCert;
            else
            {
              try
              {
                // The .pfx is opened with the request password, or an empty string when none was
                // sent, as exportable with an ephemeral key set. It is then re-exported with no
                // password argument, and any failure to open or export is reported as a wrong
                // password or an invalid file.
                using var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(rawCert, req.password ?? "", System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet);
                bytes = cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx);
              }
              catch { Reply(replyTopic, req.reqId, false, null, "wrong password or not a valid .pfx"); return; }
            }
            // Containment: certs/<file> must resolve strictly inside <project>/certs/.
            if (!TORDEVAN.Common.IsWindows())
            {
              // On Linux the project folder must pass LinuxConfineProjectDir, whose non-null
              // result is the refusal reason sent back.
              string confine = LinuxConfineProjectDir(cfgDir, out _, false);
              if (confine != null) { Reply(replyTopic, req.reqId, false, null, $"refused the certificate write — {confine}"); return; }
            }
            string certsDir = Path.Combine(cfgDir, "certs");
            // The prefix ends with a separator, so a sibling such as certs-old/x cannot pass the
            // StartsWith check as if it were inside certs.
            string certsPrefix = Path.GetFullPath(certsDir) + Path.DirectorySeparatorChar;
            if (!TORDEVAN.Common.IsWindows())
            {
              // On Linux, a certs folder that is a symbolic link is refused, and an exception
              // while checking it refuses the write too.
              try { if (new DirectoryInfo(certsDir).LinkTarget != null) { Reply(replyTopic, req.reqId, false, null, "refused — certs/ is a symlink."); return; } }
              catch { Reply(replyTopic, req.reqId, false, null, "refused the certificate write — certs/ could not be validated."); return; }
            }
            try { Directory.CreateDirectory(certsDir); } catch { /* best effort */ }
            if (!TORDEVAN.Common.IsWindows())
            {
              // The folder mode becomes owner read, write and execute only.
              try { File.SetUnixFileMode(certsDir, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead); } catch { /* best effort */ }
            }
            // The stored file name depends only on kind, so a repeat import replaces the previous
            // file.
            string fileName = isCa ? "ca.crt" : "manager.pfx";
            string target = Path.Combine(certsDir, fileName);
            // Comparison ignores case on Windows and is ordinal elsewhere. The same rule is used
            // in the later path checks.
            var cmp = TORDEVAN.Common.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // This is the final containment check, made on the fully resolved target path.
            if (!Path.GetFullPath(target).StartsWith(certsPrefix, cmp))
            { Reply(replyTopic, req.reqId, false, null, "refused a certificate outside the certs folder."); return; }
            // File.WriteAllBytes overwrites an existing file of the same name.
            try { File.WriteAllBytes(target, bytes); }
            catch (Exception ex) { Reply(replyTopic, req.reqId, false, null, $"could not write the certificate: {ex.Message}"); return; }
            if (!TORDEVAN.Common.IsWindows())
            {
              // The stored certificate ends up readable and writable by the owner only.
              try { File.SetUnixFileMode(target, UnixFileMode.UserWrite | UnixFileMode.UserRead); } catch { /* best effort */ }
            }
            // The success reply carries the absolute stored path and is published directly instead
            // of through Reply.
            Publish(replyTopic, JsonSerializer.Serialize(
              new { reqId = req.reqId, ok = true, certPath = target }));
            break;
          }

          case "setmodulecert":
          {
            // Import a module certificate as certs/<module>.<task>.<app|user>.pfx and answer
            // with its project-relative path.
            string cfgDir = ResolveProjectDir(name, req.projectPath);
            // setmodulecert follows setcert's checks, except that the content is always a .pfx and
            // the reply path is relative to the project.
            if (!Directory.Exists(cfgDir))
            {
              Reply(replyTopic, req.reqId, false, null, $"no project '{name}'.");
              return;
            }
            if (string.IsNullOrWhiteSpace(req.contentB64))
            {
              Reply(replyTopic, req.reqId, false, null, "no certificate content to import.");
              return;
            }
            if (req.contentB64.Length > 88404)
            {
              Reply(replyTopic, req.reqId, false, null, $"certificate is over {64} KB.");
              return;
            }
            byte[] rawCert;
            try { rawCert = Convert.FromBase64String(req.contentB64); }
            catch { Reply(replyTopic, req.reqId, false, null, "certificate content is not valid base64."); return; }
            if (rawCert.Length == 0 || rawCert.Length > 65536)
            {
              Reply(replyTopic, req.reqId, false, null, $"certificate is empty or over {64} KB.");
              return;
            }
            byte[] bytes;
            try
            {
              using var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(rawCert, req.password ?? "", System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet);
              bytes = cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx);
            }
            catch { Reply(replyTopic, req.reqId, false, null, "wrong password or not a valid .pfx"); return; }
            if (!TORDEVAN.Common.IsWindows())
            {
              string confine = LinuxConfineProjectDir(cfgDir, out _, false);
              if (confine != null) { Reply(replyTopic, req.reqId, false, null, $"refused the certificate write — {confine}"); return; }
            }
            string certsDir = Path.Combine(cfgDir, "certs");
            string certsPrefix = Path.GetFullPath(certsDir) + Path.DirectorySeparatorChar;
            if (!TORDEVAN.Common.IsWindows())
            {
              try { if (new DirectoryInfo(certsDir).LinkTarget != null) { Reply(replyTopic, req.reqId, false, null, "refused — certs/ is a symlink."); return; } }
              catch { Reply(replyTopic, req.reqId, false, null, "refused the certificate write — certs/ could not be validated."); return; }
            }
            try { Directory.CreateDirectory(certsDir); } catch { /* best effort */ }
            if (!TORDEVAN.Common.IsWindows())
            {
              try { File.SetUnixFileMode(certsDir, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead); } catch { /* best effort */ }
            }
            // sanitize turns every character outside letters, digits, underscore and hyphen into
            // an underscore. For example, module path x/my module.dx, task 7 and kind app give
            // my_module.7.app.pfx. Dots cannot survive in either sanitized part.
            Func<string, string> sanitize = s => Regex.Replace(s ?? "", "[^A-Za-z0-9_-]", "_");
            string moduleName = sanitize(Path.GetFileNameWithoutExtension(req.path ?? "module"));
            // Only kind "app" gives the app role; any other kind, including none, gives user. A
            // null path becomes "module" and a null taskId becomes "0".
            string role = string.Equals((req.kind ?? "").Trim(), "app", StringComparison.OrdinalIgnoreCase) ? "app" : "user";
            string fileName = $"{moduleName}.{sanitize(req.taskId ?? "0")}.{role}.pfx";
            string target = Path.Combine(certsDir, fileName);
            var cmp = TORDEVAN.Common.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            if (!Path.GetFullPath(target).StartsWith(certsPrefix, cmp))
            { Reply(replyTopic, req.reqId, false, null, "refused a certificate outside the certs folder."); return; }
            try { File.WriteAllBytes(target, bytes); }
            catch (Exception ex) { Reply(replyTopic, req.reqId, false, null, $"could not write the certificate: {ex.Message}"); return; }
            if (!TORDEVAN.Common.IsWindows())
            {
              try { File.SetUnixFileMode(target, UnixFileMode.UserWrite | UnixFileMode.UserRead); } catch { /* best effort */ }
            }
            // The reply path is certs/ plus the file name, relative to the project folder.
            Publish(replyTopic, JsonSerializer.Serialize(
              new { reqId = req.reqId, ok = true, certPath = "certs/" + fileName }));
            break;
          }

          case "addpath":
          {
            // Project vs container — decided by the folder's contents.
            string which = (req.path ?? "").Trim();
            // addpath decides from the folder's contents whether to add a project or a container.
            // The path is first resolved to a full path with trailing separators trimmed.
            if (string.IsNullOrWhiteSpace(which)) { Reply(replyTopic, req.reqId, false, null, "no path given."); break; }
            string dir;
            try { dir = Path.GetFullPath(which).TrimEnd('\\', '/'); }
            catch { Reply(replyTopic, req.reqId, false, null, "invalid path."); break; }
            if (!Directory.Exists(dir)) { Reply(replyTopic, req.reqId, false, null, "folder does not exist."); break; }
            // A folder under the Projects root skips external validation and is always added as a
            // project.
            bool inRoot = IsUnderProjectsRoot(dir);
            if (!inRoot)
            {
              // Reject system-owned parents up front; dir becomes the validated path.
              string normDir = ValidateExternalParent(dir);
              // Outside the root, the folder must pass ValidateExternalParent, and its result
              // replaces dir for every later step.
              if (normDir == null) { Reply(replyTopic, req.reqId, false, null, "invalid or protected path."); break; }
              dir = normDir.TrimEnd('\\', '/');
            }
            // Already added? Compared on the real path, case-insensitive on Windows.
            {
              // The duplicate check compares real paths against container roots and registry
              // values, using the path itself when LinuxRealPath returns null. A match is answered
              // as success, so re-adding changes nothing.
              var idcmp = TORDEVAN.Common.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
              var dreal = (LinuxRealPath(dir) ?? dir).TrimEnd('\\', '/');
              bool already =
                   ContainerRoots().Any(r => string.Equals((LinuxRealPath(r) ?? r).TrimEnd('\\', '/'), dreal, idcmp))
                || ReadRegistry().Any(kv => !string.IsNullOrWhiteSpace(kv.Value)
                     && string.Equals((LinuxRealPath(kv.Value) ?? kv.Value).TrimEnd('\\', '/'), dreal, idcmp));
              if (already)
              {
                Reply(replyTopic, req.reqId, true, "This path is already added.", null);
                break;
              }
            }
            // A folder counts as a project when it holds the modules list file or when
            // ContainsResolvableProject finds one in it.
            bool looksProject = File.Exists(Path.Combine(dir, ModulesListFile)) || ContainsResolvableProject(dir);
            if (inRoot || looksProject)
            {
              // The name from the request wins over the folder name, and both go through SafeName.
              string dname = SafeName(req.name) ?? SafeName(Path.GetFileName(dir));
              if (dname == null)
              {
                Reply(replyTopic, req.reqId, false, null, "the folder name is not valid for a project name.");
                break;
              }
              // Same-name guard: a different existing project keeps the name.
              var ncmp = TORDEVAN.Common.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
              // An existing project with this name, looked up first in the registry and then as a
              // folder under the Projects root, blocks the add. The only exception is when that
              // existing project is this same folder.
              string existingDir = null;
              if (ReadRegistry().TryGetValue(dname, out var regD) && !string.IsNullOrWhiteSpace(regD)) existingDir = regD;
              if (existingDir == null)
              {
                string underRoot = Path.Combine(ProjectsRoot(), dname);
                if (IsProjectFolder(underRoot)) existingDir = underRoot;
              }
              if (existingDir != null && !Path.GetFullPath(existingDir).TrimEnd('\\', '/').Equals(dir, ncmp))
              {
                Reply(replyTopic, req.reqId, false, null, $"a different project named '{dname}' already exists — choose another name.");
                break;
              }
              // An added project's parent must not clash with an existing container/project name.
              if (!inRoot)
              {
                string pname = Path.GetDirectoryName(dir);
                if (!IsRegisteredContainerRoot(pname) && ClashesExistingContainerName(pname, pname))
                {
                  Reply(replyTopic, req.reqId, false, null, $"the parent folder '{NormalizeContainerName(pname)}' clashes with an existing container/project name — pick a different location.");
                  break;
                }
              }
              // Only scaffold the config folder here.
              if (!IsProjectFolder(dir)) { ScaffoldDiscoveredProject(dir, dname); if (!IsProjectFolder(dir)) EnsureModulesList(dir); }
              // A folder that is not yet a project is scaffolded first, with EnsureModulesList as
              // the fallback. External projects are then recorded and their bounded grant
              // allow-listed; in-root ones are only logged.
              if (!inRoot)
              {
                RecordProject(ProjectIdentity(dir), dir);
                AllowExternalRoot(BoundedGrant(dir));
                Log($"addpath: project '{dname}' at {dir}.");
              }
              else
                Log($"addpath: project '{dname}' at {dir} (in-root).");
              Reply(replyTopic, req.reqId, true, $"Project '{dname}' added.", null);
            }
            else
            {
              // Add as a container, unless its name clashes with an existing container/project name.
              if (ClashesExistingContainerName(dir, dir))
              {
                Reply(replyTopic, req.reqId, false, null, $"a container named '{NormalizeContainerName(dir)}' already exists — pick a folder with a different name.");
                break;
              }
              // A folder that does not look like a project becomes a container, provided its
              // normalized name did not clash. It is added, allow-listed and scanned at once, so n
              // counts the registry entries that the scan found under it.
              AddContainerRoot(dir);
              AllowExternalRoot(dir);
              ScanContainerRoots();
              int n = ReadRegistry().Values.Count(p => PathUnder(dir, p));
              Log($"addpath: container '{dir}' registered ({n} project(s) found).");
              Reply(replyTopic, req.reqId, true, $"Added '{Path.GetFileName(dir)}' as a project container — {n} project(s) found.", null);
            }
            break;
          }

          case "delete":
          {
            // delete writes the stop output and the delete output into one log, so a failed delete
            // reports both. The result of the stop alone does not block the delete.
            var ds = new StringWriter();
            string cDeleted = ResolveProjectDir(name, req.projectPath);
            StopProject(new DxRunCommand { verb = "stop", name = name, configDir = cDeleted, cwd = Path.GetDirectoryName(cDeleted) }, ds);
            bool deleted = DeleteProjectFolder(name, req.projectPath, ds);
            // The retained config index is cleared only when the folder was actually deleted.
            if (deleted) PublishRetained(ConfigIndexTopic(name, cDeleted), "");
            Reply(replyTopic, req.reqId, deleted,
              deleted ? $"Project '{name}' deleted." : null,
              deleted ? null : ds.ToString().Trim());
            break;
          }

          case "delist":
          {
            // Stop tracking an added path outside the Projects root; its files stay.
            var ds = new StringWriter();
            string cDir = ResolveProjectDir(name, req.projectPath);
            // Only registered external folders that lie outside the Projects root can be delisted.
            // Anything else is refused and pointed at Remove.
            if (!IsRegisteredExternalFolder(cDir) || IsUnderProjectsRoot(cDir))
            {
              Reply(replyTopic, req.reqId, false, null, $"'{name}' is not an added path — only added paths (folders outside the DX Projects root) can be delisted; use Remove to delete it.");
              break;
            }
            // The stop output is collected but not sent; delisting succeeds whatever the stop did.
            StopProject(new DxRunCommand { verb = "stop", name = name, configDir = cDir, cwd = Path.GetDirectoryName(cDir) }, ds);
            // Only the registry entry goes, while the files stay. The retained config index is
            // cleared next.
            RemoveFromRegistryByPath(cDir);
            PublishRetained(ConfigIndexTopic(name, cDir), "");
            Reply(replyTopic, req.reqId, true, $"Project '{name}' delisted (files kept).", null);
            break;
          }

          case "delistcontainer":
          {
            // Stop tracking an added container and the projects under it; files stay.
            string folder = (req.path ?? "").Trim();
            // delistcontainer resolves the path to a full path with trailing separators trimmed
            // before matching it.
            if (string.IsNullOrWhiteSpace(folder)) { Reply(replyTopic, req.reqId, false, null, "no path given."); break; }
            string cDir;
            try { cDir = Path.GetFullPath(folder).TrimEnd('\\', '/'); }
            catch { Reply(replyTopic, req.reqId, false, null, "invalid path."); break; }
            var ccmp = TORDEVAN.Common.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // The container must match a registered root by real path, using the same case rule as
            // addpath.
            if (!ContainerRoots().Any(r => string.Equals((LinuxRealPath(r) ?? r).TrimEnd('\\', '/'), (LinuxRealPath(cDir) ?? cDir).TrimEnd('\\', '/'), ccmp)))
            {
              Reply(replyTopic, req.reqId, false, null, "not an added container.");
              break;
            }
            // The root is removed first. Its immediate child projects are then unregistered, and
            // their retained index is cleared, before any of them is stopped.
            RemoveContainerRoot(cDir);
            var stopLog = new StringWriter();
            var children = ReadRegistryPaths().Where(kv => IsImmediateChild(cDir, kv.Key)).ToList();
            foreach (var child in children)
            {
              RemoveFromRegistryByPath(child.Key);
              PublishRetained(ConfigIndexTopic(child.Value, child.Key), "");
            }
            // The stops run after all registry removals, and their output is not reported.
            foreach (var child in children)
              StopProject(new DxRunCommand { verb = "stop", name = child.Value, configDir = child.Key, cwd = Path.GetDirectoryName(child.Key) }, stopLog);
            // A second registry read finds entries nested deeper under the container by full-path
            // prefix plus a separator. An entry that fails to resolve is skipped.
            var nested = ReadRegistryPaths().Where(kv =>
            {
              try
              {
                string entryPath = Path.GetFullPath(kv.Key ?? "").TrimEnd('\\', '/');
                string containerPath = Path.GetFullPath(cDir).TrimEnd('\\', '/');
                return entryPath.StartsWith(containerPath + Path.DirectorySeparatorChar, ccmp);
              }
              catch { return false; }
            }).ToList();
            foreach (var entry in nested)
            {
              RemoveFromRegistryByPath(entry.Key);
              PublishRetained(ConfigIndexTopic(entry.Value, entry.Key), "");
            }
            // The container's allow-list entry is removed last, after its projects are gone from
            // the registry.
            RemoveAllowRoot(cDir);
            Reply(replyTopic, req.reqId, true, $"Container '{Path.GetFileName(cDir)}' delisted (files kept).", null);
            break;
          }

          case "denyadd":
          {
            // Add a folder to the roots that browse never lists.
            string denyDir = (req.path ?? "").Trim();
            // denyadd makes the path full and resolves it through LinuxRealPath. A null or blank
            // result is refused as unavailable; otherwise the real path joins the deny roots.
            if (string.IsNullOrWhiteSpace(denyDir)) { Reply(replyTopic, req.reqId, false, null, "no path given."); break; }
            string denyReal;
            try { denyReal = LinuxRealPath(Path.GetFullPath(denyDir)); }
            catch { denyReal = null; }
            if (string.IsNullOrWhiteSpace(denyReal)) { Reply(replyTopic, req.reqId, false, null, "path not available."); break; }
            AddDenyRoot(denyReal);
            Log($"denyadd: '{denyReal}' blocked from browse (denyRoots; append-only).");
            Reply(replyTopic, req.reqId, true, "Folder blocked from browse.", null);
            break;
          }

          case "browse":
          {
            // Server-side folder listing: fixed drives on Windows, "/" on Linux.
            string req2 = (req.path ?? "").Trim();
            // An empty path lists the ready fixed drives on Windows, or the children of /
            // elsewhere. Any other path is listed only when its real path exists and is not
            // denied.
            var entries = new List<Dictionary<string, object>>();
            string canon = "";
            bool ok = true;
            try
            {
              if (string.IsNullOrWhiteSpace(req2))
              {
                if (TORDEVAN.Common.IsWindows())
                {
                  foreach (var d in DriveInfo.GetDrives())
                  {
                    try
                    {
                      // A drive that throws while being queried is skipped instead of failing the
                      // whole listing.
                      if (d.DriveType == DriveType.Fixed && d.IsReady)
                        entries.Add(new Dictionary<string, object> { ["name"] = d.Name.TrimEnd('\\'), ["path"] = d.Name, ["drive"] = true });
                    }
                    catch { /* skip an unreadable drive */ }
                  }
                }
                else
                {
                  canon = "/";
                  BrowseAppendChildren("/", entries);
                }
              }
              else
              {
                string full;
                // A path that cannot be resolved leaves full null, which sends it to the refused
                // branch below.
                try { full = LinuxRealPath(Path.GetFullPath(req2)); }
                catch { full = null; }
                if (!string.IsNullOrWhiteSpace(full) && !IsBrowseDenied(full) && Directory.Exists(full))
                {
                  canon = full.TrimEnd('\\', '/');
                  BrowseAppendChildren(full, entries);
                }
                else
                {
                  // A refused, denied or missing folder echoes the requested path with no entries
                  // and canGo false.
                  canon = req2;
                  ok = false;
                }
              }
            }
            catch (Exception e)
            {
              // Any other error is logged, discards partial entries and sets canGo false.
              Log("browse: " + e.Message);
              entries.Clear();
              ok = false;
            }
            // browse always replies ok. canGo carries whether the folder could be listed, and path
            // is the canonical folder without trailing separators.
            Publish(replyTopic, JsonSerializer.Serialize(new { reqId = req.reqId, ok = true, path = canon, entries = entries, canGo = ok }));
            break;
          }

          case "getengine":
          {
            // Reply with the configured broker-server list.
            var ecfg = ReadDxRunFile();
            // The server list is returned as read from the configuration file.
            Publish(replyTopic, JsonSerializer.Serialize(
              new { reqId = req.reqId, ok = true, servers = ecfg.servers }));
            break;
          }

          case "setengine":
          {
            // Update the host's global engine connection (broker servers).
            if (string.IsNullOrWhiteSpace(req.dxjson))
            {
              Reply(replyTopic, req.reqId, false, null, "no engine connection content.");
              return;
            }
            try
            {
              // Either a bare array or an object with a "servers" array.
              var node = JsonNode.Parse(req.dxjson);
              // The content may be a bare JSON array or an object whose servers property is an
              // array. A missing or empty array, such as {"servers":[]}, is refused.
              var arr = node as JsonArray ?? (node as JsonObject)?["servers"] as JsonArray;
              if (arr == null || arr.Count == 0)
              {
                Reply(replyTopic, req.reqId, false, null, "at least one broker server is required.");
                return;
              }
              var certIn = new StringWriter();
              // Server certificates are imported into the Projects root before the server list is
              // saved, and the import's notes are appended to the success message. A JSON parse
              // error or a throw from either step is reported with its message.
              ImportServerCerts(ProjectsRoot(), arr, req.certs, certIn);
              SaveEngineServers(arr);
              string certNote = certIn.ToString().Trim();
              Reply(replyTopic, req.reqId, true,
                "Engine connection updated." + (certNote.Length > 0 ? " " + certNote : ""), null);
            }
            catch (Exception exx)
            {
              Reply(replyTopic, req.reqId, false, null, $"could not update the engine connection: {exx.Message}");
            }
            break;
          }

          case "comports":
          {
            // The host's serial ports, sorted; empty list if none.
            var outNames = new List<string>();
            // Blank port names are dropped and the rest sorted case-insensitively. An error is
            // logged and answered with an empty list, still marked ok.
            try
            {
              outNames = SerialPort.GetPortNames()
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();
            }
            catch (Exception ex) { Log("comports: " + ex.Message); }
            Publish(replyTopic, JsonSerializer.Serialize(
              new { reqId = req.reqId, ok = true, ports = outNames }));
            break;
          }

          // An unrecognised op that passed the name check is answered here, and the trailing
          // refresh still runs after it.
          default:
            Reply(replyTopic, req.reqId, false, null, $"unknown project op '{req.op}'.");
            break;
        }
        // Every branch that ends with break reaches these lines, successful or not. They request a
        // fresh service snapshot and reconcile the watchers after the op has run.
        RequestOnsvcSnapshot();
        ReconcileWatchers();
      }
      catch (Exception ex)
      {
        // Any exception from validation or a branch is sent back as a failure with its message.
        Reply(replyTopic, req.reqId, false, null, ex.Message);
      }
    }
  }
}
